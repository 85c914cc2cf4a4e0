using System;
using System.Reflection;
using System.Windows;
using Keysight.BenchVue.Common.Locator;

namespace Example
{
    /// <summary>
    /// The host's part: start the locator when the application starts, then load the assembly
    /// named on the command line and show the file it came from.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var app = new Application();
            app.Startup += (sender, e) =>
            {
                BenchVueLocator.Instance.OnStartup();
                Assembly assembly = Assembly.Load(args[0]);
                MessageBox.Show(assembly.Location);
                app.Shutdown();
            };
            app.Run();
        }
    }
}
