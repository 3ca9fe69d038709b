using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Luma.Setup.Mockup.Example
{
    /// <summary>
    /// Does the host's part: one window showing an OrbitScene in the stage and progress given on
    /// the command line.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            string stage = args.Length > 0 ? args[0] : "welcome";
            double progress = args.Length > 1 ? double.Parse(args[1], CultureInfo.InvariantCulture) : 0;
            bool paused = false;

            var scene = new OrbitScene();
            // The scene paints no backdrop of its own, so the window supplies the black.
            var window = new Window
            {
                Title = "OrbitScene",
                Width = 960,
                Height = 640,
                Background = Brushes.Black,
                Content = scene,
            };

            if (args.Length > 2 && args[2] == "preview")
            {
                // SetActive(true) would start the loop that the preview stops, so it is not called.
                scene.SetPreview(stage, progress);
            }
            else
            {
                scene.SetState(stage, progress);
                window.Loaded += (_, _) => scene.SetActive(true);
            }

            // The window's own background takes the mouse, so the whole scene answers, not only
            // where it has drawn.
            window.MouseMove += (_, e) =>
            {
                Point p = e.GetPosition(scene);
                scene.SetPointer(p.X / scene.ActualWidth * 2 - 1, p.Y / scene.ActualHeight * 2 - 1);
            };
            window.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Space)
                {
                    paused = !paused;
                    scene.SetState(stage, progress, paused);
                }
            };

            new Application().Run(window);
        }
    }
}
