using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Drives the program's own window the way its buttons do: its private fields and methods are
/// reached by name, and modal dialogs are answered from a timer while they are open.
/// </summary>
static class Harness
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    public static object Call(object target, string name, params object[] args)
    {
        Type type = target as Type ?? target.GetType();
        MethodInfo method = type.GetMethods(Any).First(m => m.Name == name && m.GetParameters().Length == args.Length);
        try { return method.Invoke(target is Type ? null : target, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    public static T Get<T>(object target, string name)
    {
        Type type = target.GetType();
        while (type.GetField(name, Any) == null && type.GetProperty(name, Any) == null) type = type.BaseType;
        FieldInfo field = type.GetField(name, Any);
        return (T)(field != null ? field.GetValue(target) : type.GetProperty(name, Any).GetValue(target));
    }

    public static void Set(object target, string name, object value)
    {
        Type type = target.GetType();
        while (type.GetField(name, Any) == null) type = type.BaseType;
        type.GetField(name, Any).SetValue(target, value);
    }

    /// <summary>The window's active wave.</summary>
    public static Wave Wave(App app) { return Get<Wave>(app, "wave"); }

    /// <summary>
    /// Runs act on the first modal dialog that opens while show runs, then returns show's result.
    /// </summary>
    public static T Answer<T>(Func<T> show, Action<Form> act)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        Exception failure = null;
        timer.Tick += delegate {
            Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
            if (dialog == null || !dialog.Visible) return;
            timer.Stop();
            try { act(dialog); } catch (Exception e) { failure = e; dialog.Close(); }
        };
        timer.Start();
        try { return show(); }
        finally { timer.Dispose(); if (failure != null) throw failure; }
    }

    public static void Answer(Action show, Action<Form> act) { Answer<object>(() => { show(); return null; }, act); }

    public static Control Find(Control root, Func<Control, bool> match)
    {
        if (match(root)) return root;
        foreach (Control child in root.Controls) { Control found = Find(child, match); if (found != null) return found; }
        return null;
    }

    public static void Click(Form dialog, string text) { ((Button)Find(dialog, c => c is Button && c.Text == text)).PerformClick(); }

    /// <summary>Keeps the message loop going until done holds or the time runs out.</summary>
    public static bool Pump(Func<bool> done, int milliseconds)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.ElapsedMilliseconds < milliseconds) { Application.DoEvents(); Thread.Sleep(20); }
        return done();
    }

    /// <summary>Seconds of a 440 Hz tone at 44.1 kHz 16-bit mono, with the given peak.</summary>
    public static byte[] Tone(double seconds, int peak)
    {
        var data = new byte[(int)(seconds * 44100) * 2];
        for (int i = 0; i < data.Length / 2; i++)
        {
            short v = (short)Math.Round(peak * Math.Sin(2 * Math.PI * 440 * i / 44100.0));
            data[i * 2] = (byte)v; data[i * 2 + 1] = (byte)(v >> 8);
        }
        return data;
    }

    public static string Folder()
    {
        string path = Path.Combine(Path.GetTempPath(), "AudioREC-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Writes pcm as a WAV file the way the program's own WriteWav does.</summary>
    public static string Wav(byte[] pcm)
    {
        string path = Path.Combine(Folder(), "take.wav");
        using (var file = File.Create(path)) Call(typeof(App), "WriteWav", file, pcm);
        return path;
    }

    /// <summary>A window with audio in its one track, with the selection and cursor at 0.</summary>
    public static App Window(byte[] audio)
    {
        var app = new App();
        if (audio != null) { Wave(app).Data = audio; Set(app, "dirty", false); }
        return app;
    }
}
