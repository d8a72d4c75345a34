// Stand-in for mmc.exe: the command line that loads one snap-in into the console (see MmcConsole.Execute for the commands).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using log4net.Repository;

namespace MmcHost
{
	/// <summary>
	/// Runs one snap-in assembly as a scripted console: it parses the assembly path, options and
	/// commands, sets up log4net, and resolves the snap-in's references from its folder. Data
	/// published under --ds and formats set to fail under --fail-shared are registered on the
	/// MmcConsole before the snap-in loads. The queued commands then run, either straight away with
	/// --no-window or inside the form's message loop. The exit code is 2 for bad usage, and 1 when
	/// loading fails or the console counts errors.
	/// </summary>
	public static class Program
	{
		const string Usage = @"usage: mono MmcHost.exe SNAPIN.dll [options] [commands]
  --snapin TYPE         snap-in class, when the assembly holds several (default: the stand-alone one)
  --node-type GUID      primary node type an extension is loaded under (default: its first [ExtendsNodeType])
  --primary NAME        display name of the primary node;  --primary-child NAME (repeatable): its existing children
  --ds LDAP-URL         the primary publishes DsObjectNames for this object (LDAP://host:port/DC=...), as AD Users and Computers does
  --fail-shared FORMAT  the primary fails to deliver FORMAT
  --log LEVEL           log4net threshold, to stderr (default WARN);  --log-file FILE;  --log-config FILE.xml
  --no-window           no console window;  --stay  keep the window open after the commands
commands: tree view select:PATH expand:PATH rows:I,J open:ROW action:NAME[/SUB] refresh delete rename:NEW copy cut paste
  drop:PATH properties page:TITLE apply ok cancel set:CONTROL=VALUE click:CONTROL show wait:SECONDS ds:LDAP-URL";

		[STAThread]
		public static int Main(string[] args)
		{
			if (args.Length == 0 || args[0].StartsWith("--")) { Console.Error.WriteLine(Usage); return 2; }
			string dll = Path.GetFullPath(args[0]), snapin = null, primary = null, level = "WARN", logFile = null, logConfig = null;
			Guid? nodeType = null;
			List<string> children = null, commands = new List<string>(), ds = new List<string>(), fail = new List<string>();
			bool window = true, stay = false;
			for (int i = 1; i < args.Length; i++)
			{
				switch (args[i])
				{
					case "--snapin": snapin = args[++i]; break;
					case "--node-type": nodeType = new Guid(args[++i]); break;
					case "--primary": primary = args[++i]; break;
					case "--primary-child": (children = children ?? new List<string>()).Add(args[++i]); break;
					case "--ds": ds.Add(args[++i]); break;
					case "--fail-shared": fail.Add(args[++i]); break;
					case "--log": level = args[++i]; break;
					case "--log-file": logFile = args[++i]; break;
					case "--log-config": logConfig = args[++i]; break;
					case "--no-window": window = false; break;
					case "--stay": stay = true; break;
					default:
						if (args[i].StartsWith("--")) { Console.Error.WriteLine(Usage); return 2; }
						commands.Add(args[i]);
						break;
				}
			}
			ConfigureLog(level, logFile, logConfig);
			// The snap-in's own references sit next to it.
			AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
			{
				string f = Path.Combine(Path.GetDirectoryName(dll), new AssemblyName(e.Name).Name + ".dll");
				return File.Exists(f) ? Assembly.LoadFrom(f) : null;
			};
			var console = new MmcConsole();
			foreach (string url in ds) console.Publish("DsObjectNames", MmcConsole.DsObjectNames(url));
			foreach (string f in fail) console.FailShared(f);
			Type type = MmcConsole.FindSnapInType(Assembly.LoadFrom(dll), snapin);
			console.Enqueue(commands);
			ConsoleWindow form = window ? new ConsoleWindow(console) : null;
			if (form != null) form.Show();
			try { console.Load(type, nodeType, primary, children); }
			catch (Exception e)
			{
				Console.WriteLine("! the snap-in failed to load: " + e.GetType().Name + ": " + e.Message);
				Console.Error.WriteLine(e);
				return 1;
			}
			if (form == null)
			{
				console.RunScript(new string[0]);
				console.Shutdown();
				return console.Errors > 0 ? 1 : 0;
			}
			console.ExitWhenDone = commands.Count > 0 && !stay;
			Application.Run(form);
			console.Shutdown();
			return console.Errors > 0 ? 1 : 0;
		}

		static void ConfigureLog(string level, string file, string config)
		{
			ILoggerRepository repo = LogManager.GetRepository(typeof(Program).Assembly);
			if (config != null) { XmlConfigurator.Configure(repo, new FileInfo(config)); return; }
			var layout = new PatternLayout("%date{HH:mm:ss,fff} %-5level %logger - %message%newline");
			layout.ActivateOptions();
			AppenderSkeleton appender = file != null
				? (AppenderSkeleton)new FileAppender { File = file, AppendToFile = true, Layout = layout }
				: new ConsoleAppender { Target = ConsoleAppender.ConsoleError, Layout = layout };
			appender.Threshold = repo.LevelMap[level] ?? log4net.Core.Level.Warn;
			appender.ActivateOptions();
			BasicConfigurator.Configure(repo, appender);
		}
	}
}
