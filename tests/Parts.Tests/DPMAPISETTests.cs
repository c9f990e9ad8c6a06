/*
 * Runs the private static SetDefaultMailClient of the "Set default mail client" assembly through
 * reflection, and checks its return code together with how far it got, read from its private
 * static step field.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace Parts.Tests
{
	public class DPMAPISETTests
	{
		static readonly Type program = Type.GetType("DP_MAPI_SET.Program, Set default mail client", true);

		static int Set(params string[] args)
		{
			return (int)program.GetMethod("SetDefaultMailClient", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
		}

		/// <summary>
		/// Returns the step reached and resets the field to 0; each test calls it once first, so a
		/// count left by an earlier test in the same process does not leak in.
		/// </summary>
		static int Step()
		{
			FieldInfo step = program.GetField("step", BindingFlags.NonPublic | BindingFlags.Static);
			int value = (int)step.GetValue(null);
			step.SetValue(null, 0);
			return value;
		}

		[Fact]
		public void NoArgumentReturns2()
		{
			Step();
			Assert.Equal(2, Set());
			Assert.Equal(1, Step());
		}

		[Fact]
		public void NotAdministratorStopsAtStep2()
		{
			// Mono has no WindowsIdentity.Groups: the administrator check answers false.
			Step();
			Assert.Equal(3, Set("1" + Path.Combine(Path.GetTempPath(), "config.xml")));
			Assert.Equal(2, Step());
		}
	}
}
