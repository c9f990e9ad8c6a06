/*
 * Calls SelleRia's private Main with log and source names. It then checks through EventLog that
 * the source was registered under that log, or that nothing was made when the argument count is
 * wrong.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace Parts.Tests
{
	// Mono keeps the event log in the folder named by MONO_EVENTLOG_TYPE=local:<folder> (set by tests/run.sh).
	public class SelleRiaTests
	{
		static readonly Type program = Type.GetType("SelleRia.Program, SelleRia", true);

		static void Run(params string[] args)
		{
			program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
		}

		[Fact]
		public void CreatesSourceUnderLog()
		{
			// Names made new for each test keep a log or source left by an earlier run from
			// deciding the result.
			string log = "L" + Guid.NewGuid().ToString("N").Substring(0, 8), source = "S" + log;
			Run(log, source);
			Assert.True(EventLog.SourceExists(source));
			Assert.Equal(log, EventLog.LogNameFromSourceName(source, "."));
		}

		[Fact]
		public void CreatesSecondSourceUnderExistingLog()
		{
			string log = "L" + Guid.NewGuid().ToString("N").Substring(0, 8), source = "S" + log;
			Run(log, source);
			Run(log, source + "2");
			Assert.Equal(log, EventLog.LogNameFromSourceName(source + "2", "."));
		}

		[Fact]
		public void WrongArgumentCountCreatesNothing()
		{
			string log = "L" + Guid.NewGuid().ToString("N").Substring(0, 8), source = "S" + log;
			// One argument and three arguments both fall outside the pair of names the other tests
			// pass.
			Run(log);
			Run(log, source, "extra");
			Assert.False(EventLog.SourceExists(source));
			Assert.False(EventLog.Exists(log));
		}
	}
}
