using System;
using WinOSMPI;

namespace WinOSPerf
{
	/// <summary>
	/// Registers a perf class with the local agent.
	/// </summary>
	class BoomPerfReg
	{
        /// <summary>
        /// Leading "P" marks a perf class registration; sent like a single monitor, every failure
        /// swallowed.
        /// </summary>
        public static void registerClass(String perfClass)
        {
            BoomMon.send("P" + perfClass);
        }
	}
}
