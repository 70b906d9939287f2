using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

/// Main class, directly instantiatable, that monitors the ReadyBoost performance counters of Vista and Win7.
public class RbMonitor64 {
	// normal performance counters view from .NET
	// https://www.google.de/search?q=getcounternamebylanguageid
	// https://stackoverflow.com/questions/3034845/how-to-enumerate-performance-counters-in-c-sharp-process-ids-to-computer-name
	// https://stackoverflow.com/questions/664907/retrieving-and-updating-performance-counters-in-c-sharp/664965#664965
	// https://stackoverflow.com/questions/1684042/performancecounter-enumeration-in-net-c
	PerformanceCounter readPC;
	PerformanceCounter writePC;
	
	string readRateEnglishName = "Total read bytes/sec";
	string writeRateEnglishName = "Total write bytes/sec";
	string categoryEnglishName = "ReadyBoost Cache";
	
	string readRateLocalizedName;
	string writeRateLocalizedName;
	string categoryLocalizedName;
	
	// amount of writes since start
	// cannot be used to calculate the MB written
	int writesCounter;
	
	public RbMonitor64() {
		// set writes counter to zero
		writesCounter = 0;
		
		initPerfCounterNames();
		initCounters();
	}
	
	[DllImport("pdh.dll", EntryPoint = "PdhEnumObjectsW", CharSet = CharSet.Unicode)]
	public static extern int PdhEnumObjects(
	  [MarshalAs(UnmanagedType.LPTStr)] string szDataSource, 
	  [MarshalAs(UnmanagedType.LPTStr)] string szMachineName, 
	  [MarshalAs(UnmanagedType.LPTStr)] StringBuilder mszObjectList,
	  [Out] out UInt32 pcchBufferLength,
	  UInt32 dwDetailLevel,
	  [MarshalAs(UnmanagedType.Bool)] bool bRefresh
	);
	
	[DllImport("pdh.dll", EntryPoint = "PdhLookupPerfNameByIndexW", CharSet = CharSet.Unicode)]
	public static extern int PdhLookupPerfNameByIndex(
		[MarshalAs(UnmanagedType.LPTStr)] StringBuilder szMachineName,
		UInt32 dwNameIndex,
		[MarshalAs(UnmanagedType.LPTStr)] StringBuilder szNameBuffer,
		out uint pcchNameBufferSize);
	
	/// Main method and constructor of the class.
	public static void Main() {
		RbMonitor64 instanz = new RbMonitor64();
		instanz.start();
	}
	
	// instance
	public void start() {
		// random number
		// used to generate wait time
		Random random = new Random();
		
		bool done = false;
		
		string lockFileReading = "rbmonitorclient-reading.lck";
		string lockFileWriting = "rbmonitorserver-writing.lck";
		
		// name of the doneFile. If this file exists, rbMonitor notices that the main program is done, writes the last time step and then exits.
		string doneFile = "rbmonitor-done.lck";
		
		while(!done) {
			// wait until other processes stop reading
			while(File.Exists(lockFileReading)) {
				// A random wait reduces the chance that both programs poll the lock files in step.
				Thread.Sleep(random.Next(10,100));
			}
			
			// lock lockFileWriting
			File.Create(lockFileWriting).Close();
			
			try {
				// The output file is overwritten each pass, so it always holds one line: read
				// rate, write rate, status and sample count.
				TextWriter twriter = new StreamWriter("outfile-rbmonitor.txt");
				
				////////
				// write
				
				// if the performance counters are not initialized, try to init them every time the counter gets read
				if(readPC == null) {
					uint objectListLength = 0;
					// Enumerating objects with refresh set makes PDH reload its object list, so a
					// category registered after start can be found by the following initCounters
					// call.
					int enumStatus = PdhEnumObjects(null, null, null, out objectListLength, 100, true);
					
					initCounters();
					// The first two fields stay 0 so the reader can still parse the line; the PDH
					// return code goes in parentheses for diagnosis.
					twriter.WriteLine("0 0 counters_not_initialized (" + enumStatus + ") " + writesCounter);
				}else{
					// get counter values
					int readValue = 0;
					int writeValue = 0;
					
					try{
						// NextValue throws InvalidOperationException when the category disappears;
						// the values then stay 0 for this sample.
						readValue = (int)readPC.NextValue();
						writeValue = (int)writePC.NextValue();
					}catch(InvalidOperationException) {
					}
					
					twriter.WriteLine(readValue + " " + writeValue + " counters_initialized " + writesCounter);
				}
				
				twriter.Close();
			}catch(IOException) {
				
			}
			// unlock lockFileWriting
			File.Delete(lockFileWriting);
			
			// wait until reading has stopped for sure
			Thread.Sleep(600);
			
			////////////
			// check, if the main code is done
			if(File.Exists(doneFile)) {
				done = true;
				// Deleting the marker lets the next run start without stopping at once; the last
				// sample was already written above.
				File.Delete(doneFile);
			}
			
			// increment write counter
			writesCounter++;
		}
	}
	
	// return: true if initialization successful, false if not
	bool initCounters() {
		try{
			readPC = new PerformanceCounter(categoryLocalizedName, readRateLocalizedName);
			writePC = new PerformanceCounter(categoryLocalizedName, writeRateLocalizedName);
			
			return true;
		}catch(Exception e) when (e is InvalidOperationException || e is ArgumentNullException) {
			// Both counters are cleared together, so a null readPC alone marks them as unusable.
			readPC = null;
			writePC = null;
			
			return false;
		}
	}
	
	// return: true if operation successful, false if not
	// based on: http://www.google.com/search?q=pdhlookupperfnamebyindex
	bool initPerfCounterNames() {
		// windows registry key for the perfIndex - perfName mapping
		string perfNameKeyStr = "Software\\Microsoft\\Windows NT\\CurrentVersion\\Perflib\\009";
		// dictionary key
		string perfName = "Counter";
		
		// dictionary that uses English counter names as keys and localized/nonEnglishName as values (initially nulls)
		Dictionary<string, string> countersEnglishToLocal = new Dictionary<string, string>();
		// Entries left null after the scan become null localized names, so initCounters then fails
		// and sampling reports the counters as not initialized.
		countersEnglishToLocal.Add(categoryEnglishName, null);
		countersEnglishToLocal.Add(readRateEnglishName, null);
		countersEnglishToLocal.Add(writeRateEnglishName, null);
		
		
		// get keyinfo
		RegistryKey perfNamekey = Registry.LocalMachine.OpenSubKey(perfNameKeyStr);
		
		// get information from the keyinfo
		string[] perfData = perfNamekey.GetValue(perfName) as string[];
		
		// go over all strings, find the strings we are looking for (int to string mapping)
		for(int i = 1; i < perfData.Length; i += 2) {
			// counter name has a pair in the perfDict
			if(countersEnglishToLocal.ContainsKey(perfData[i])) {
				// The Counter value alternates index and name, so the index for the name at i sits
				// at i-1; the loop starts at 1 to read pairs.
				uint perfIndex = Convert.ToUInt32(perfData[i-1]);
				
				// get and write the localized counter name
				StringBuilder counterCString = new StringBuilder(1024);
				uint counterCStringSize = 1024;
				
				// The index taken from the "009" English table is resolved by PDH into the name in
				// the system's own display language; that localized name is what the
				// PerformanceCounter constructor accepts. The return code is ignored, so a failed
				// lookup leaves an empty name.
				PdhLookupPerfNameByIndex(null, perfIndex, counterCString, out counterCStringSize);
				
				countersEnglishToLocal[ perfData[i] ] = counterCString.ToString();
				Console.WriteLine(countersEnglishToLocal[ perfData[i] ]);
			}
		}
		
		// extract localized/nonEnglish counter names from the dictionary
		readRateLocalizedName = countersEnglishToLocal[readRateEnglishName];
		writeRateLocalizedName = countersEnglishToLocal[writeRateEnglishName];
		categoryLocalizedName = countersEnglishToLocal[categoryEnglishName];
		
		// return true, as operation successful
		return true;
	}
}
