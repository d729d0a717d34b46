/*
 * Command-line entry point that parses the raw command line itself so quoted arguments may contain
 * embedded quotes, then hands off to PrmPiaRegistration. Six arguments register a tool, two
 * arguments with /u second unregister one, and anything else prints usage. The exit code is 1 when
 * registration or unregistration reports failure and 0 otherwise, help included.
 */
using System;
using System.Collections.Generic;

namespace PRMZINSTPIA
{
  class Program
  {
    private const string APP_NAME = "PRMZINSTPIA";
    private const string UNREGISTER_COMMAND = "/u";

    private static void DisplayHelp()
    {
      Console.Write("Registers/unregister a PLUG-IN Application to PRM.\n");
      Console.Write("Usage:   {0}", APP_NAME);
      Console.Write(" <program title> <program name> <arguments> <program path>");
      Console.Write("\n   ");
      Console.Write(" <revision number string> <vendor name string>");
      Console.Write("\n\n");
      Console.Write(" program title:\t\tThe title of the program to be registered to PRM\n");
      Console.Write(" program name:\t\tThe name of the executable file (including extension)\n");
      Console.Write(" arguments:\t\tThe arguments passed to the program (in double-quotes)\n");
      Console.Write(" program path:\t\tThe installation path of the program\n");
      Console.Write(" revision number string:\tThe revision number of the program\n");
      Console.Write(" vendor name string:\t\tThe vendor name of the program\n");
      Console.Write("\n");
      Console.Write("Example:");
      Console.Write(" {0} \"Device Viewer\" PrmDeviceViewer.exe ", APP_NAME);
      Console.Write(" \"/ct \"%Communication_Type%\" /dp \"%Device_Path%\" /dt \"%Device_Tag_Name%\" /di \"%Device_ID%\"\"");
      Console.Write(" C:\\PRM\\PROGRAM \"R3.02\" \"WELBETOR\"\n");
      Console.Write("\n");
      Console.Write("or,      {0}", APP_NAME);
      Console.Write(" <program title> {0}", UNREGISTER_COMMAND);
      Console.Write("\n\n");
      Console.Write(" program title:\t\tThe title of the program to be unregistered from PRM\n");
      Console.Write("\n");
      Console.Write("Example:");
      Console.Write(" {0} \"Device Viewer\" /u", APP_NAME);
      Console.Write("\n");
      return;
    }

    /// <summary>
    /// A token that starts with a quote ends at the first quote-then-space whose enclosed text has
    /// an even number of quotes, which Split shows as an odd piece count; other tokens end at the
    /// next space. For example, "/ct "A B" /dp" first tries /ct "A B (one quote, two pieces) and
    /// then accepts /ct "A B" /dp (two quotes, three pieces).
    /// </summary>
    private static String[] GetCommandLineArgsWithEmbeddedQuotes()
    {
      List<string> args = new List<string>();

      string commandLine = Environment.CommandLine.Trim();
      while (!String.IsNullOrEmpty(commandLine))
      {
        if (commandLine.StartsWith("\""))
        {
          int index = 1;
          for (; ; )
          {
            int closingQuoteIndex = commandLine.IndexOf("\" ", index);
            // No acceptable closing quote-space remains, so the rest of the line becomes the last
            // argument, with its trailing quote stripped if present.
            if (closingQuoteIndex < 0)
            {
              if (commandLine.EndsWith("\""))
              {
                args.Add(commandLine.Substring(1, commandLine.Length - 2));
              }
              else
              {
                args.Add(commandLine.Substring(1));
              }
              commandLine = String.Empty;
              break;
            }

            string arg = commandLine.Substring(1, closingQuoteIndex - 1);
            if ((arg.Split('\"').Length) % 2 != 0)
            {
              args.Add(arg);
              commandLine = commandLine.Substring(closingQuoteIndex + 2).Trim();
              break;
            }

            // Searching resumes after this quote so the next candidate includes the nested pair.
            index = closingQuoteIndex + 1;
          }
        }
        else
        {
          int spaceIndex = commandLine.IndexOf(" ");
          if (spaceIndex >= 0)
          {
            args.Add(commandLine.Substring(0, spaceIndex));
            commandLine = commandLine.Substring(spaceIndex + 1).Trim();
          }
          else
          {
            args.Add(commandLine);
            commandLine = String.Empty;
          }
        }
      }

      // Drops the first token, which is the program path taken from Environment.CommandLine.
      if (args.Count > 0)
      {
        args.RemoveAt(0);
      }
      return (args.ToArray());
    }

    private static int Main()
    {
      int result = 0;
      string[] args = GetCommandLineArgsWithEmbeddedQuotes();
      // Constructed before the arguments are checked, so the version and credentials are read even
      // when only help is shown.
      PrmPiaRegistration reg = new PrmPiaRegistration();

      if (args.Length == 6)
      {
        string toolName = args[0];
        string link = args[1];
        string parameter = args[2];
        string workFolder = args[3];
        string revision = args[4];
        string vendor = args[5];

        if (!reg.Register(toolName, link, parameter, workFolder, revision, vendor))
        {
          result = 1;
        }
      }
      else if (args.Length == 2 && 
               args[1].ToLower() == UNREGISTER_COMMAND)
      {
        string toolName = args[0];
        if (!reg.Unregister(toolName))
        {
          result = 1;
        }
      }
      else
      {
        DisplayHelp();
      }
      return (result);
    }
  }
}
