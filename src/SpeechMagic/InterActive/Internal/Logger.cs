namespace SpeechMagic.InterActive.Internal
{
	using System;
	using System.IO;
	using log4net;
	using log4net.Appender;
	using log4net.Config;
	using log4net.Layout;
	using log4net.Repository.Hierarchy;

	/// <summary>
	/// Holds the logging setup for <see cref="SmIaTrace"/>. Once a configuration path is set, the
	/// first logger asked for configures log4net: from the xml file at ConfigPath when it exists,
	/// else with a log file named Prefix + "SpeechMagic.log" in DefaultLoggingPath. Changing any
	/// of the three configures it again on the next request.
	/// </summary>
	internal static class Logger
	{
		private static String m_sConfigPath = null;
		private static String m_sDefaultLoggingPath = null;
		private static String m_sPrefix = null;
		private static bool m_bConfigured = false;

		public static String ConfigPath
		{
			get { return m_sConfigPath; }
			set { m_sConfigPath = value; m_bConfigured = false; }
		}

		public static String DefaultLoggingPath
		{
			get { return m_sDefaultLoggingPath; }
			set { m_sDefaultLoggingPath = value; m_bConfigured = false; }
		}

		public static String Prefix
		{
			get { return m_sPrefix; }
			set { m_sPrefix = value; m_bConfigured = false; }
		}

		public static bool IsInitialized
		{
			get { return m_sConfigPath != null; }
		}

		/// <summary>
		/// The "Log" folder beside the configuration file, or inside ConfigPath when that is a folder.
		/// </summary>
		public static String GetDefaultLogFolder(bool a_bCreate)
		{
			String sFolder = Directory.Exists(m_sConfigPath) ? m_sConfigPath : Path.GetDirectoryName(Path.GetFullPath(m_sConfigPath));
			sFolder = Path.Combine(sFolder, "Log");
			if (a_bCreate)
				Directory.CreateDirectory(sFolder);
			return sFolder;
		}

		public static ILog GetLogger(String a_sName)
		{
			if (IsInitialized && !m_bConfigured)
				Configure();
			return LogManager.GetLogger(typeof(Logger).Assembly, a_sName);
		}

		/// <summary>
		/// Replaces the root appenders and keeps the root level that SmIaTrace.SetLogLevel set.
		/// </summary>
		private static void Configure()
		{
			Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository(typeof(Logger).Assembly);
			hierarchy.Root.RemoveAllAppenders();
			if (File.Exists(m_sConfigPath))
				XmlConfigurator.Configure(hierarchy, new FileInfo(m_sConfigPath));
			else
			{
				PatternLayout layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
				layout.ActivateOptions();
				FileAppender appender = new FileAppender();
				appender.File = Path.Combine(m_sDefaultLoggingPath, m_sPrefix + "SpeechMagic.log");
				appender.LockingModel = new FileAppender.MinimalLock();
				appender.Layout = layout;
				appender.ActivateOptions();
				hierarchy.Root.AddAppender(appender);
				hierarchy.Configured = true;
			}
			m_bConfigured = true;
		}
	}
}
