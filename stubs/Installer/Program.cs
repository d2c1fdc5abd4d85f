// Stand-in for the release's Inno Setup installer (FlyingPanAssistant-X.Y.Z-Setup.exe), which
// the updater runs with /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NOCLOSEAPPLICATIONS /SP- /DIR="..."
// /LOG="...". Like the real one it is a single file that carries the new build: the new
// PanAssistant.exe is appended to this program's own file, and a run writes it into /DIR and a
// log to /LOG. Its file version is the release's (build with -p:Version=X.Y.Z).
//   pack:    mono PanAssistantSetupStandIn.exe --pack NEW/PanAssistant.exe RELEASE/FlyingPanAssistant-X.Y.Z-Setup.exe
//   install: mono FlyingPanAssistant-X.Y.Z-Setup.exe /VERYSILENT ... /DIR="APP_FOLDER" /LOG="FILE"
// Exit codes as the real installer's: 0 done, 1 could not start (bad arguments, nothing
// carried), 4 failed while installing.
using System;
using System.IO;
using System.Linq;
using System.Text;

static class SetupStandIn
{
    static readonly byte[] Marker = Encoding.ASCII.GetBytes("PANSETUP");

    static int Main(string[] args)
    {
        string self = typeof(SetupStandIn).Assembly.Location;
        if (args.Length == 3 && args[0] == "--pack")
        {
            byte[] payload = File.ReadAllBytes(args[1]);
            using (var output = new FileStream(args[2], FileMode.Create, FileAccess.Write))
            {
                byte[] program = File.ReadAllBytes(self);
                output.Write(program, 0, program.Length);
                output.Write(payload, 0, payload.Length);
                output.Write(BitConverter.GetBytes((long)payload.Length), 0, 8);
                output.Write(Marker, 0, Marker.Length);
            }
            Console.WriteLine("packed " + args[1] + " into " + args[2]);
            return 0;
        }

        string directory = Value(args, "/DIR="), log = Value(args, "/LOG=");
        Action<string> write = line =>
        {
            if (log != null) File.AppendAllText(log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "   " + line + Environment.NewLine, new UTF8Encoding(false));
        };
        write("Setup version: " + System.Diagnostics.FileVersionInfo.GetVersionInfo(self).FileVersion);
        write("Command line: " + string.Join(" ", args));
        if (directory == null || !args.Contains("/VERYSILENT", StringComparer.OrdinalIgnoreCase))
        {
            write("Fatal: only a silent install with /DIR= is supported.");
            return 1;
        }
        byte[] carried = Carried(self);
        if (carried == null)
        {
            write("Fatal: this setup carries no PanAssistant.exe.");
            return 1;
        }
        try
        {
            Directory.CreateDirectory(directory);
            string target = Path.Combine(directory, "PanAssistant.exe");
            write("Dest filename: " + target);
            File.WriteAllBytes(target, carried);
            write("Installation process succeeded.");
            return 0;
        }
        catch (Exception exception)
        {
            write("Fatal: " + exception.Message);
            return 4;
        }
    }

    static string Value(string[] args, string name)
    {
        string argument = args.LastOrDefault(item => item.StartsWith(name, StringComparison.OrdinalIgnoreCase));
        return argument == null ? null : argument.Substring(name.Length).Trim('"');
    }

    /// <summary>The program appended after this file's own image, or null.</summary>
    static byte[] Carried(string self)
    {
        byte[] file = File.ReadAllBytes(self);
        int trailer = file.Length - Marker.Length - 8;
        if (trailer < 0 || !file.Skip(trailer + 8).SequenceEqual(Marker))
            return null;
        long length = BitConverter.ToInt64(file, trailer);
        if (length <= 0 || length > trailer)
            return null;
        var payload = new byte[length];
        Array.Copy(file, trailer - length, payload, 0, length);
        return payload;
    }
}
