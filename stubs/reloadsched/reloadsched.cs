// Stand-in for the Evritra Scheduler's reloadsched.exe, a host program these machines lack.
// The real one has the scheduler reload its tasks; this one only says that it was asked to.
// It reads no registry values: the caller's writes may not have reached the registry files yet.
using System;

namespace ReloadSched
{
	public class ReloadSched
	{
		public static int Main(string[] args)
		{
			Console.WriteLine("reloadsched: the scheduler was asked to reload its tasks");
			return 0;
		}
	}
}
