/*
 * Loads the texture before the window is shown, so a missing or unreadable file ends the program
 * with exit code 1. After that, each resize is passed to the renderer and each paint redraws the
 * whole frame in the order Clear, texture, outline, Present.
 */
using Rendering;
using System;
using System.Drawing;
using System.Windows.Forms;

// Hosts a renderer in a window and draws the image named by the first argument at its centre.
static class Program
{
    static int Main(string[] args)
    {
        var form = new Form { Text = "Rendering example", ClientSize = new Size(320, 240) };
        using (var renderer = new D3D9Renderer(form.Handle, form.ClientSize))
        {
            ITexture tex;
            try
            {
                tex = renderer.LoadTexture(args.Length > 0 ? args[0] : null, true);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            Console.WriteLine($"texture {tex.Size.Width} x {tex.Size.Height} in {tex.InternalSize.Width} x {tex.InternalSize.Height}");

            form.Resize += (s, e) => renderer.NotifyResize(form.ClientSize);
            form.Paint += (s, e) =>
            {
                float x = form.ClientSize.Width / 2f, y = form.ClientSize.Height / 2f;
                renderer.Clear();
                renderer.DrawTexture(tex, x, y);
                // DrawTexture puts the texture's handle at (x, y), so subtracting Handle gives the
                // image's top-left corner and this outline frames the image.
                renderer.DrawRectangle(new RectangleF(x - tex.Handle.X, y - tex.Handle.Y, tex.Size.Width, tex.Size.Height));
                renderer.Present();
            };
            Application.Run(form);
        }
        return 0;
    }
}
