using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Dawn;
using Image = Altevan.ImageObjects.Image;
using PixelTypes = Altevan.ImageObjects.PixelTypes;

namespace Dawn.Tests
{
    /// <summary>
    /// What the Dawn test classes share: reaching Dawn's private fields and handlers, pictures and frames made in code.
    /// </summary>
    static class Kit
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>A field of the object, declared by its type or a base type.</summary>
        public static object Get(object o, string name)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, Any | BindingFlags.DeclaredOnly);
                if (field != null)
                    return field.GetValue(o);
            }
            throw new MissingFieldException(name);
        }

        /// <summary>Calls a method (a handler, an event raiser ...) of an object, or a static one of a type, that takes these arguments.</summary>
        public static object Call(object o, string name, params object[] args)
        {
            for (Type t = o as Type ?? o.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethods(Any).FirstOrDefault(x => x.Name == name && x.DeclaringType == t && x.GetParameters().Length == args.Length
                    && x.GetParameters().Zip(args, (p, a) => a == null || p.ParameterType.IsInstanceOfType(a)).All(ok => ok));
                if (m != null)
                    return m.Invoke(o is Type ? null : o, args);
            }
            throw new MissingMethodException(name);
        }

        /// <summary>The item of a node's right-click menu, or of one of its submenus, with this text.</summary>
        public static MenuItem Item(Node node, string text)
        {
            return node.RightClickMenu().MenuItems.Cast<MenuItem>().SelectMany(m => new[] { m }.Concat(m.MenuItems.Cast<MenuItem>())).First(m => m.Text == text);
        }

        /// <summary>A 16-bit image whose every band holds value(x, y), rounded.</summary>
        public static Image Picture(int width, int height, Func<int, int, double> value, int bands = 1)
        {
            ushort[,] pixels = new ushort[height, width];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    pixels[y, x] = (ushort)Math.Round(value(x, y));
            Image image = new Image(width, height, 1, 1, bands, PixelTypes.Pixel2Byte);
            for (int b = 0; b < bands; b++)
                image.SetPixels(0, 0, 0, 0, b, pixels);
            return image;
        }

        /// <summary>A frame's raw pixels as [band, 1, 1, y, x].</summary>
        public static ushort[,,,,] Pixels(Frame frame)
        {
            ushort[,,,,] pixels = new ushort[frame.bSize, 1, 1, frame.ySize, frame.xSize];
            using (Image image = frame.RetrieveRawImage())
                image.GetPixels(0, 0, 0, 0, 0, pixels);
            return pixels;
        }

        /// <summary>A frame loaded from a flat 4 x 4 FITS file (30 s, no scaling), to build frames from pictures on.</summary>
        public static Frame Template()
        {
            Directory.CreateDirectory(GlobalProperties.imageDataFolder);
            string file = Path.Combine(Path.GetTempPath(), "DawnTemplate" + Guid.NewGuid().ToString("N") + ".fit");
            FitsTests.WriteFits(file, 4, 4, (x, row) => 0);
            try
            {
                return new Frame(new FrameList(null), file);
            }
            finally
            {
                System.IO.File.Delete(file);
            }
        }
    }

    /// <summary>
    /// Answers each modal window once, as a user would click it: a message box is noted and closed with No, any other goes to Reply.
    /// </summary>
    sealed class Answerer : IDisposable
    {
        readonly Timer timer = new Timer { Interval = 50 };
        public readonly HashSet<Form> Answered = new HashSet<Form>();
        public readonly List<string> Messages = new List<string>();
        public Action<Form> Reply;

        public Answerer()
        {
            timer.Tick += delegate
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Modal && Answered.Add(f)).ToArray())
                    if (box.GetType().Name == "MessageBoxForm")
                    {
                        Messages.Add((string)Kit.Get(box, "msgbox_text"));
                        box.DialogResult = DialogResult.No;
                    }
                    else
                        Reply(box);
            };
            timer.Start();
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
