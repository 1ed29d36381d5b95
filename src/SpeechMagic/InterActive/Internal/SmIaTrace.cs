/*
 * Routes logging for named modules through log4net, giving each module a logger whose name has a
 * shared prefix. Setup calls store the configuration file, log folder and prefix on the Logger
 * class, and set the hierarchy's root level. Write first asks IsEnabled, which returns false until
 * Logger reports it is initialized, and only then formats an aligned line and sends it at the
 * log4net level that matches the given SmIaErrorLevel.
 */
namespace SpeechMagic.InterActive.Internal
{
	using System;
	using System.Diagnostics;
	using log4net;



	/// <summary>
	/// The Trace-Class for the SpeechMagic-SDK. Sets up and manages the loggers used by the SpeechMagic-SDK.
	/// By Using <see cref="GetModuleLogger"/> you can get or create a logger for a specific module that
	/// will be used during the session for all traces and logs. The logger is configured via an xml
	/// configuration file in case the file exists. For the format of the xml file please refer to the documentation.
	/// </summary>
	public sealed class SmIaTrace
	{

		/// <summary>
		/// Logger names become, for example, "SpeechMagic.Audio", so log4net's dotted hierarchy
		/// lets configuration address every module under "SpeechMagic" at once.
		/// </summary>
		private const string MODULE_NAME_PREFIX = "SpeechMagic.";
		/// <summary>
		/// These limits match the column widths in GetMessage's format string, so truncated names
		/// still keep the columns aligned.
		/// </summary>
		private const int maxModuleLength = 30;
		private const int maxMethodLength = 55;


		/// <summary>
		/// Gets the logger of a module
		/// </summary>
		/// <param name="a_sModuleName">The name of the module the message is to be written
		/// in the log file for</param>
		/// <returns>the module specific logger to log messages to</returns>
		public static ILog GetModuleLogger(String a_sModuleName)
		{
			// Callers pass the bare module name; the prefix is added here, so passing an already
			// prefixed name doubles it.
			return Logger.GetLogger(MODULE_NAME_PREFIX + a_sModuleName);
		}

		/// <summary>
		/// Sets the config path for the logger to use and loads the default logging path at the same time
		/// </summary>
		/// <param name="a_sConfigFilePath">The path of the logger configuration file</param>
		[DebuggerStepThrough]
		public static void ConfigureLogger(String a_sConfigFilePath)
		{
			// A null or empty path leaves the current configuration unchanged.
			if ((a_sConfigFilePath != null) && a_sConfigFilePath.Length != 0)
			{
				Logger.ConfigPath = a_sConfigFilePath;
				// The folder is recomputed on every accepted call and replaces any folder set
				// earlier by SetLoggingPath, so call SetLoggingPath after this to keep a custom
				// folder.
				Logger.DefaultLoggingPath = Logger.GetDefaultLogFolder(true);
			}
		}

		/// <summary>
		/// Returns the actual path where the log files will be stored
		/// </summary>
		[DebuggerStepThrough]
		public static String GetLogFilePath()
		{
			return Logger.DefaultLoggingPath;
		}

		/// <summary>
		/// Sets the default logging path and logging prefix
		/// </summary>
		/// <param name="path">The logging path; ignored if null or empty</param>
		/// <param name="prefix">The logging prefix</param>
		[DebuggerStepThrough]
		public static void SetLoggingPath(String path, String prefix)
		{
			if ((path != null) && path.Length > 0) Logger.DefaultLoggingPath = path;
			// The prefix is assigned even when null or empty, unlike the path.
			Logger.Prefix = prefix;
		}

		/// <summary>
		/// Sets the global log level for all loggers.
		/// </summary>
		/// <param name="a_sModuleName">The name of the module the message is to be written
		/// in the log file for</param>
		/// <param name="level">The log level to set for all loggers</param>
		[DebuggerStepThrough]
		public static void SetLogLevel(String a_sModuleName, SmIaErrorLevel level)
		{
			log4net.Repository.Hierarchy.Hierarchy hierarchy = ((log4net.Repository.Hierarchy.Logger)SmIaTrace.GetModuleLogger(a_sModuleName).Logger).Hierarchy;
			// The root level controls every logger that has no level of its own. None switches
			// output off, and ALL is the starting point for the other levels.
			if (level == SmIaErrorLevel.None)
				hierarchy.Root.Level = hierarchy.LevelMap["OFF"];
			else
			{
				hierarchy.Root.Level = hierarchy.LevelMap["ALL"];

				// Each case maps to the log4net level one step below its name. For example, Error
				// sets WARN, so IsEnabled then reports Warning as enabled but Information as not.
				// Information and any unlisted level keep ALL.
				switch (level)
				{
					case SmIaErrorLevel.Fatal:
					case SmIaErrorLevel.Lethal:
						hierarchy.Root.Level = hierarchy.LevelMap["ERROR"];
						break;
					case SmIaErrorLevel.Error:
						hierarchy.Root.Level = hierarchy.LevelMap["WARN"];
						break;
					case SmIaErrorLevel.Warning:
						hierarchy.Root.Level = hierarchy.LevelMap["INFO"];
						break;
					case SmIaErrorLevel.Information:
						break;
				}
			}
		}

		/// <summary>
		/// All members are static, and the private constructor prevents instances.
		/// </summary>
		[DebuggerStepThrough]
		private SmIaTrace()
		{
		}

		/// <summary>
		/// Checks whether a certain <see cref="SmIaErrorLevel"/> is enabled for tracing
		/// </summary>
		/// <param name="a_sModuleName">The name of the module to check tracing for</param>
		/// <param name="level">The level to check</param>
		/// <returns>True if the level is enabled for tracing. False otherwise.</returns>
		[DebuggerStepThrough]
		public static bool IsEnabled(string a_sModuleName, SmIaErrorLevel level)
		{
			// Returning false before initialization also makes Write do nothing until the Logger
			// class is set up.
			if (Logger.IsInitialized == false)
				return false;

			ILog logger = GetModuleLogger(a_sModuleName);

			switch (level)
			{
				case SmIaErrorLevel.Information:
					return logger.IsInfoEnabled;
				case SmIaErrorLevel.Warning:
					return logger.IsWarnEnabled;
				case SmIaErrorLevel.Error:
					return logger.IsErrorEnabled;
				case SmIaErrorLevel.Lethal:
				case SmIaErrorLevel.Fatal:
					return logger.IsFatalEnabled;
				// Levels that are not listed here, such as None, are never reported as enabled.
				default:
					return false;
			}
		}

		/// <summary>
		/// Prepares a message to be logged by creating a format string from the method, the text
		/// and the error level.
		/// </summary>
		/// <param name="module">The module name to log</param>
		/// <param name="method">The method name to log</param>
		/// <param name="text">The text to log</param>
		/// <param name="level">The error level to log</param>
		[DebuggerStepThrough]
		private static String GetMessage(string module, String method, String text, SmIaErrorLevel level)
		{
			// Module and method must not be null, because Length is read directly. A 40-character
			// module name becomes its first 27 characters plus "...", which is exactly 30.
			if (module.Length > maxModuleLength)
				module = module.Substring(0, maxModuleLength - 3) + "...";

			if (method.Length > maxMethodLength)
				method = method.Substring(0, maxMethodLength - 3) + "...";

			// The G format writes the enum member's name. Fields are left-aligned in widths of 11,
			// 30 and 55, and the text is not truncated.
			return String.Format("{0,-11} {1,-30} {2,-55} {3}", level.ToString("G"), module, method, text);
		}

		/// <summary>
		/// Log the task performed.
		/// </summary>
		/// <param name="module">The module name to log</param>
		/// <param name="method">The method name to log</param>
		/// <param name="text">The text to log</param>
		/// <param name="level">The error level to log</param>
		[DebuggerStepThrough]
		public static void Write(string module, String method, String text, SmIaErrorLevel level)
		{
			// The enabled check comes before formatting, so disabled levels cost no string
			// building.
			if (Logger.IsInitialized == false || SmIaTrace.IsEnabled(module, level) == false)
				return;

			ILog logger = GetModuleLogger(module);
			String str = GetMessage(module, method, text, level);


			switch (level)
			{
				case SmIaErrorLevel.Error:
					logger.Error(str);
					return;
				case SmIaErrorLevel.Warning:
					logger.Warn(str);
					return;
				case SmIaErrorLevel.Information:
					logger.Info(str);
					return;
				// Fatal and Lethal are written at log4net's Error level, not at Fatal.
				case SmIaErrorLevel.Fatal:
				case SmIaErrorLevel.Lethal:
					logger.Error(str);
					return;
				default:
					logger.Debug(str);
					Trace.WriteLine(str);
					break;
			}
		}
	}
}
