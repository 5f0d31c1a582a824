// A stand-in for the Irrlicht .NET CP engine wrapper: the device, whose window is the console.
// Each line of standard input is one frame, each character on it a key pressed; end of input closes the window.
using System;
using System.IO;

namespace IrrlichtNETCP
{
    /// <summary>
    /// The engine sets the window's title; this stub prints the caption as a console line instead.
    /// </summary>
    public enum DriverType { Direct3D9, OpenGL }
    public enum EventType { LogText, KeyInput }
    public enum KeyCode { Escape = 27, KeyD = 'D', KeyF = 'F', KeyR = 'R', KeyW = 'W' }

    public delegate bool OnEventDelegate(Event ev);

    public class Event
    {
        public readonly EventType Type;
        public readonly string LogText;
        public readonly KeyCode KeyCode;
        public readonly bool KeyPressedDown;

        internal Event(EventType type, string logText, KeyCode keyCode)
        {
            Type = type;
            LogText = logText;
            KeyCode = keyCode;
            KeyPressedDown = type == EventType.KeyInput;
        }
    }

    public class IrrlichtDevice
    {
        public IrrlichtDevice(DriverType type, Dimension2D windowSize, int bits, bool fullscreen, bool stencilBuffer, bool vsync, bool antiAlias)
        {
            VideoDriver = new VideoDriver(type, this);
            SceneManager = new SceneManager(VideoDriver);
            GUIEnvironment = new GUIEnvironment();
            FileSystem = new FileSystem();
        }

        public event OnEventDelegate OnEvent;
        public VideoDriver VideoDriver { get; private set; }
        public SceneManager SceneManager { get; private set; }
        public GUIEnvironment GUIEnvironment { get; private set; }
        public FileSystem FileSystem { get; private set; }

        public string WindowCaption
        {
            set { Console.WriteLine(value); }
        }

        /// <summary>
        /// Reads one frame's keys: the characters of a line, letters as their upper-case key.
        /// </summary>
        public bool Run()
        {
            string line = Console.In.ReadLine();
            if (line == null)
                return false;
            foreach (char c in line)
                PostEvent(new Event(EventType.KeyInput, null, (KeyCode)char.ToUpperInvariant(c)));
            return true;
        }

        internal void Log(string text)
        {
            PostEvent(new Event(EventType.LogText, text, 0));
        }

        void PostEvent(Event ev)
        {
            if (OnEvent != null)
                OnEvent(ev);
        }

        public void Dispose()
        {
        }
    }

    public class FileSystem
    {
        public string WorkingDirectory
        {
            set { Directory.SetCurrentDirectory(value); }
        }
    }

    public class GUIEnvironment
    {
        public readonly GUIFont BuiltInFont = new GUIFont();
    }

    public class GUIFont
    {
        public void Draw(string text, Position2D position, Color color, bool hcenter, bool vcenter)
        {
            // Prints the text as a line and ignores position, color and centering; the engine's
            // font draws it on screen.
            Console.WriteLine(text);
        }
    }
}
