/*
 * Launches the built program under a virtual X display and checks that its local HTTP API answers
 * ServiceActive with "true". It then kills the processes that were started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace AcessoNFeSignApp.Tests
{
    public class InicioTests
    {
        [Fact]
        public void Programa_IniciadoNoXvfb_RespondeServiceActive()
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AcessoNFeSignApp.exe");
            var programa = Process.Start(new ProcessStartInfo("xvfb-run", "-a mono \"" + exe + "\"") { UseShellExecute = false });
            try
            {
                string resposta = null;
                // Polls up to 60 times at 500 ms, about 30 seconds, ignoring connection failures
                // while the program starts. On timeout resposta stays null and the assertion
                // fails.
                for (int i = 0; i < 60 && resposta == null; i++)
                {
                    Thread.Sleep(500);
                    try
                    {
                        resposta = new WebClient().DownloadString("http://localhost:9999/API/Privalio/ServiceActive");
                    }
                    catch (WebException)
                    {
                    }
                }
                Assert.Equal("true", resposta);
            }
            finally
            {
                // pkill -P ends the children of the xvfb-run process, mono among them.
                Process.Start("pkill", "-P " + programa.Id).WaitForExit();
                programa.WaitForExit(10000);
            }
        }
    }
}
