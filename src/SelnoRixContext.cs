/*
 * Runs the app from a system tray icon with no main window; the icon's context menu shows an about
 * box or restarts the application.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AcessoNFeSignApp.Properties;

public class SelnoRixContext : ApplicationContext {
    NotifyIcon TrayIcon;

    public SelnoRixContext() {
        TrayIcon = new NotifyIcon() {
            Icon = Resources.AppIcon,
            ContextMenu = new ContextMenu(new MenuItem[] {
                new MenuItem("&Sobre", About),
                new MenuItem("-"),
                new MenuItem("&Reiniciar", Restart),
            }),
            Visible = true,
            Text = "Acesso NF-e Sign App",
        };
    }

    void Restart(object sender, EventArgs e) {
        // Hide the icon before restarting so a stale copy doesn't linger in the tray.
        TrayIcon.Visible = false;
		Application.Restart();
    }

    void About(object sender, EventArgs e) {	
        MessageBox.Show(
		    "Acesso NF-e Sign App" + Environment.NewLine + Environment.NewLine +
			"Serviço de assinatura do Acesso NF-e usando certificados A3.",
			"Acesso NF-e Sign App", MessageBoxButtons.OK,
			MessageBoxIcon.Information, MessageBoxDefaultButton.Button1
        );
    }
}
