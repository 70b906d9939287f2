// Stand-in for the ReadyBoost cache and its counter provider. Mono keeps performance counters per
// process, so no other process can publish them to the monitor: this host registers the category
// in its own process, adds to its counters the bytes that each line of its standard input gives
// ("<bytes read> <bytes written>"), and runs the monitor's own Main in the same process.
using System;
using System.Diagnostics;
using System.Threading;

public class ReadyBoost {
	public static void Main() {
		CounterCreationDataCollection counters = new CounterCreationDataCollection();
		counters.Add(new CounterCreationData("Total read bytes/sec", "", PerformanceCounterType.RateOfCountsPerSecond64));
		counters.Add(new CounterCreationData("Total write bytes/sec", "", PerformanceCounterType.RateOfCountsPerSecond64));
		PerformanceCounterCategory.Create("ReadyBoost Cache", "", PerformanceCounterCategoryType.SingleInstance, counters);
		
		PerformanceCounter readPC = new PerformanceCounter("ReadyBoost Cache", "Total read bytes/sec", false);
		PerformanceCounter writePC = new PerformanceCounter("ReadyBoost Cache", "Total write bytes/sec", false);
		
		// the cache's traffic is typed in while the monitor samples it; a line that isn't two numbers is skipped
		Thread input = new Thread(delegate() {
			string line;
			while((line = Console.ReadLine()) != null) {
				string[] bytes = line.Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries);
				long read, written;
				if(bytes.Length == 2 && long.TryParse(bytes[0], out read) && long.TryParse(bytes[1], out written)) {
					readPC.IncrementBy(read);
					writePC.IncrementBy(written);
				}
			}
		});
		input.IsBackground = true;
		input.Start();
		
		RbMonitor64.Main();
	}
}
