using System.Drawing;

namespace AcessoNFeSignApp.Properties
{
    internal static class Resources
    {
        /// <summary>
        /// Ícone da bandeja, embutido no assembly.
        /// </summary>
        internal static Icon AppIcon
        {
            get { return new Icon(typeof(Resources).Assembly.GetManifestResourceStream("AcessoNFeSignApp.Properties.AppIcon.ico")); }
        }
    }
}
