// The library's example: does what a prescribing system does and prints what each call returns.
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using lornetec.HisInfoPostNet2;

/// <summary>
/// Each command maps to one library call, and what it returns is printed to the console.
/// </summary>
public static class Program
{
    /// <summary>
    /// The thread runs in a single-threaded apartment, which Windows Forms needs for the dialogs
    /// and instruction windows that the library's calls can open.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        EngineHttpInterface engine = new EngineHttpInterface();
        try
        {
            // The first argument picks the command. With no arguments, the empty string falls
            // through to the usage text.
            switch (args.Length > 0 ? args[0] : "")
            {
                case "postXml":
                    // The request file is read as UTF-8, which matches the "utf-8" charset passed
                    // with it. A fourth argument, when given, is passed as the address that the
                    // usage text calls hlyyAddr.
                    string xml = File.ReadAllText(args[2], Encoding.UTF8);
                    Console.WriteLine(args.Length > 3
                        ? engine.postXml(args[1], xml, "utf-8", false, 1, args[3])
                        : engine.postXml(args[1], xml, "utf-8", false, 1));
                    break;
                case "postMultipleXml":
                    // The fourth argument is required here: without it, indexing args throws, and
                    // the catch below prints that message.
                    Console.WriteLine(engine.postMultipleXml(args[1], File.ReadAllText(args[2], Encoding.UTF8), "utf-8", false, 1, args[3]));
                    break;
                case "openInstructionById":
                    if (args.Length > 3)
                    {
                        engine.openInstructionByIdzoneId(args[1], args[2], args[3]);
                    }
                    else
                    {
                        engine.openInstructionById(args[1], args[2]);
                    }
                    // A message loop runs on the first open form, which is the instruction window
                    // the call just opened, until that window is closed.
                    Application.Run(Application.OpenForms[0]);
                    break;
                case "loginClient":
                    SocketInterface socket = new SocketInterface();
                    // The session stays signed in until Enter is pressed, and then it is signed
                    // out. A non-numeric port makes int.Parse throw, and that is reported by the
                    // catch below.
                    Console.WriteLine(socket.loginClient(args[1], int.Parse(args[2]), args[3], args[4], args[5], args[6], args[7], args[8]));
                    Console.ReadLine();
                    Console.WriteLine(socket.loginOutClient());
                    break;
                default:
                    Console.WriteLine("usage: postXml <engineUrl> <request.xml> [hlyyAddr]");
                    Console.WriteLine("       postMultipleXml <engineUrl> <request.xml> <hlyyAddr>");
                    Console.WriteLine("       openInstructionById <hlyyAddr> <hisDrugId> [zoneId]");
                    Console.WriteLine("       loginClient <ip> <port> <hospitalCode> <deptId> <inpatientArea> <groupId> <docId> <docName>");
                    break;
            }
        }
        catch (Exception e)
        {
            // Any failure, whether a missing argument, a bad number or an exception from the
            // library, is reduced to its message.
            Console.WriteLine(e.Message);
        }
    }
}
