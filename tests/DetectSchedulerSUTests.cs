/*
 * Runs DetectSchedulerSU.Main against a registry folder of the tests' own and checks what it
 * writes back: the Task key's DayOfMonth, Hour and Minute, the Scheduler settings' RunAt, the
 * default.reg and Start.reg files, and the DetectSU.txt log. The static constructor points
 * MONO_REGISTRY_PATH at that folder before any instance exists. Each test's constructor then
 * clears both Evritra trees, recreates InstallationDir and an empty Task key, rewrites default.reg
 * and deletes Start.reg. Prepare fills in the settings a case needs, and Value and TaskRunAt read
 * the results back.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace DetectSchedulerSetting.Tests
{
	/// <summary>
	/// Each test starts the program through Main, on a registry folder of the tests' own and an
	/// absolute InstallationDir. The tests share that folder and the working directory, so they
	/// stand in one class and run one at a time. MONO_IOMAP=all must be set when the run starts.
	/// </summary>
	public class DetectSchedulerSUTests
	{
		const string General = @"SOFTWARE\Evritra\System Update\Preferences\UserSettings\General";
		const string Settings = @"SOFTWARE\Evritra\System Update\Preferences\UserSettings\Scheduler";
		const string Task = @"SOFTWARE\Evritra\Scheduler\Tasks\System Update";
		const string Policy = @"SOFTWARE\Policies\Evritra\Scheduler\Tasks\System Update";
		static readonly string home = Path.Combine(Path.GetTempPath(), "DetectSchedulerSU.Tests");
		static readonly string installDir = Path.Combine(home, "System Update");
		static readonly string defaultReg = Path.Combine(installDir, "default", "default.reg");

		static DetectSchedulerSUTests()
		{
			// Because this is set in the static constructor, every Registry.LocalMachine call
			// below reads and writes under home/registry.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(home, "registry"));
		}

		public DetectSchedulerSUTests()
		{
			// The program writes DetectSU.txt here and starts the reloadsched.exe that the build put here.
			Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
			// The false argument lets the delete pass when the tree is absent, as before the first
			// test.
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Evritra", false);
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Policies\Evritra", false);
			Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Evritra\System Update").SetValue("InstallationDir", installDir);
			Registry.LocalMachine.CreateSubKey(Task);
			Directory.CreateDirectory(Path.GetDirectoryName(defaultReg));
			// RunOn 1 and RunAt 11 match the untouched monthly settings, so later tests can check
			// whether Main rewrote the file.
			File.WriteAllText(defaultReg, Reg("1", "11"));
			// Start.reg is removed so the first-install test sees only what Main writes there.
			File.Delete(Path.Combine(installDir, "Start.reg"));
		}

		/// <summary>
		/// The text is built exactly, with CRLF line ends and only RunOn and RunAt under the
		/// Settings key, because the tests compare whole files with Assert.Equal.
		/// </summary>
		static string Reg(string runOn, string runAt)
		{
			return "Windows Registry Editor Version 5.00\r\n\r\n[HKEY_LOCAL_MACHINE\\" + Settings + "]\r\n\"RunOn\"=\"" + runOn + "\"\r\n\"RunAt\"=\"" + runAt + "\"\r\n";
		}

		/// <summary>
		/// helpCenterName is the name of the General value set to "SupportCenter"; the last test
		/// passes a different name.
		/// </summary>
		static void Prepare(string frequency, string runOn, string runAt, string notify, string helpCenterName = "RepositoryMode")
		{
			Registry.LocalMachine.CreateSubKey(General).SetValue(helpCenterName, "SupportCenter");
			RegistryKey key = Registry.LocalMachine.CreateSubKey(Settings);
			key.SetValue("Frequency", frequency);
			key.SetValue("RunOn", runOn);
			key.SetValue("RunAt", runAt);
			key.SetValue("NotifyOptions", notify);
		}

		static object Value(string key, string name)
		{
			// A missing value gives null, which the policy and download tests assert for Minute.
			return Registry.LocalMachine.OpenSubKey(key).GetValue(name);
		}

		static string TaskRunAt(string hour)
		{
			// The minute is padded to two digits, so hour "14" with Minute 7 gives "14:07".
			return hour + ":" + ((int)Value(Task, "Minute")).ToString("00");
		}

		[Fact]
		public void FirstInstallSetsTheTaskAndRewritesDefaultAndStartReg()
		{
			Assert.Equal(99, DetectSchedulerSU.Main(new string[0]));

			int today = DateTime.Today.Day;
			int day = (int)Value(Task, "DayOfMonth");
			int hour = (int)Value(Task, "Hour");
			Assert.Equal(8, Value(Task, "Mode"));
			// Worked ranges: today 10 allows 11..27, today 25 allows 2..23, and today 30 allows
			// 2..27.
			Assert.InRange(day, today < 25 ? today + 1 : 2, today < 25 || today > 28 ? 27 : 23);
			Assert.InRange(hour, 1, 22);
			Assert.InRange((int)Value(Task, "Minute"), 1, 58);
			string text = File.ReadAllText(defaultReg);
			Assert.Equal(Reg(day.ToString(), TaskRunAt(hour.ToString())), text);
			// Start.reg must be a byte-for-byte copy of the rewritten default.reg.
			Assert.Equal(text, File.ReadAllText(Path.Combine(installDir, "Start.reg")));
			Assert.Contains("update scheduler day = " + day, File.ReadAllText("DetectSU.txt"));
		}

		[Fact]
		public void UntouchedMonthlySettingsAreLeftAlone()
		{
			Prepare("MONTHLY", "1", "11", "NOTIFY");

			Assert.Equal(0, DetectSchedulerSU.Main(new string[0]));
			Assert.Equal("11", Value(Settings, "RunAt"));
			Assert.Equal(Reg("1", "11"), File.ReadAllText(defaultReg));
		}

		[Fact]
		public void CustomisedMonthlyRunAtGetsTheTaskMinute()
		{
			Prepare("MONTHLY", "15", "14", "NOTIFY");

			Assert.Equal(99, DetectSchedulerSU.Main(new string[0]));
			Assert.Equal(TaskRunAt("14"), Value(Settings, "RunAt"));
			Assert.Equal(Reg("15", TaskRunAt("14")), File.ReadAllText(defaultReg));
			Assert.Contains("update scheduler minute = ", File.ReadAllText("DetectSU.txt"));
		}

		[Fact]
		public void WeeklyRunAtGetsTheTaskMinuteAndDefaultRegKeepsRunOn()
		{
			Prepare("WEEKLY", "3", "9", "NOTIFY");

			Assert.Equal(99, DetectSchedulerSU.Main(new string[0]));
			Assert.Equal(TaskRunAt("9"), Value(Settings, "RunAt"));
			Assert.Equal(Reg("1", TaskRunAt("9")), File.ReadAllText(defaultReg));
		}

		[Fact]
		public void PolicyTurnsAnHourOnlyRunAtIntoHourColonZero()
		{
			Prepare("MONTHLY", "15", "14", "NOTIFY");
			// An empty Policy key is enough: RunAt becomes "14:00", default.reg's RunOn goes back
			// to 1, and the Task key gets no Minute.
			Registry.LocalMachine.CreateSubKey(Policy);

			Assert.Equal(99, DetectSchedulerSU.Main(new string[0]));
			Assert.Equal("14:00", Value(Settings, "RunAt"));
			Assert.Equal(Reg("1", "14:00"), File.ReadAllText(defaultReg));
			Assert.Null(Value(Task, "Minute"));
		}

		[Fact]
		public void DefaultsWithDownloadCountAsCustomisedAndARunAtWithMinutesIsKept()
		{
			Prepare("MONTHLY", "1", "11:00", "DOWNLOAD");

			Assert.Equal(99, DetectSchedulerSU.Main(new string[0]));
			Assert.Equal("11:00", Value(Settings, "RunAt"));
			Assert.Equal(Reg("1", "11:00"), File.ReadAllText(defaultReg));
			Assert.Null(Value(Task, "Minute"));
		}

		[Fact]
		public void MonthlyRunOnThatIsNoNumberChangesNothing()
		{
			// "first" is not a number, so Main still returns 99 but leaves RunAt and default.reg
			// as they were.
			Prepare("MONTHLY", "first", "14", "NOTIFY");

			Assert.Equal(99, DetectSchedulerSU.Main(new string[0]));
			Assert.Equal("14", Value(Settings, "RunAt"));
			Assert.Equal(Reg("1", "11"), File.ReadAllText(defaultReg));
		}

		[Fact]
		public void HelpCenterIsFoundThroughRepositoryLocationAndOnlyWithSupportCenter()
		{
			Prepare("MONTHLY", "1", "11", "NOTIFY", "RepositoryLocation2");
			// With "SupportCenter" stored under RepositoryLocation2, these settings still count as
			// untouched and Main returns 0.
			Assert.Equal(0, DetectSchedulerSU.Main(new string[0]));

			Registry.LocalMachine.CreateSubKey(General).SetValue("RepositoryLocation2", "Internet");
			// Once that value is "Internet", the same settings give 99 and RunAt gains ":00".
			Assert.Equal(99, DetectSchedulerSU.Main(new string[0]));
			Assert.Equal("11:00", Value(Settings, "RunAt"));
		}
	}
}
