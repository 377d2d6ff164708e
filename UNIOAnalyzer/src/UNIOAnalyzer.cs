/*
 * Decodes one UNI/O channel from captured samples into labelled frames, draws those frames and
 * their edge markers on a graph, exports them as CSV, and can also produce a UNI/O waveform for
 * simulation. Setup loads or creates the settings file. Each Save, and each successful Load,
 * rebuilds the simulation masks and byte script, so the scio channel index in the settings drives
 * both the generator and the decoder. StartAnalysis runs DecodeUNIO on a background thread that
 * fills frameList, which RenderTop and GetCsvData read afterwards. For simulation,
 * SetupForSimualtedData must reset the generator before GenerateSimulatedData is called, and each
 * call steps the GenerateUNIOByte state machine through the scripted commands by one sample.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using AcquisitionEngine;

namespace Logic
{
	/// <summary>
	/// Setup must run before EditSettings, the signal queries, StartAnalysis and RenderTop, because
	/// each of them throws while analyzerNumberSet is false.
	/// </summary>
	public class UNIOAnalyzer : IAnalyzer
	{
		/// <summary>
		/// The generator uses Initial, Idle, Standby, Thdr, StartHdr, Data and BetwCmds. The
		/// decoder keeps its own local state, not unioState, and uses Idle, Standby, Thdr,
		/// StartHdr, MAKNoSAK, DevAddr, Command and Data.
		/// </summary>
		private enum UNIOState { Initial, Idle, BetwCmds, Standby, Thdr, StartHdr, MAKNoSAK, DevAddr, Command, Data }

		// Simulation data generation
		private int samplesPerSForSimulation = 8000000;
		/// <summary>
		/// Generator state only; SetupForSimualtedData switches it to Initial before generation
		/// starts.
		/// </summary>
		private UNIOState unioState = UNIOState.Idle;
		/// <summary>
		/// Level the generator is currently driving. GenerateUNIOByte sets the channel bit in its
		/// output byte while this is Low.
		/// </summary>
		private Binary scio			= Binary.High;

		/// <summary>
		/// standbyTime is how long the decoder needs the channel bit set before it reports a
		/// Standby frame. TssTime is the shortest bit period the decoder accepts and also part of
		/// the generator's wait after its last command. idleTime is the generator's gap between
		/// commands, and ThdrTime is the default half-bit time, all in seconds.
		/// </summary>
		private const double standbyTime = 600e-6,
			ThdrTime = 5e-6,
			TssTime = 10e-6,
			idleTime = 20e-6;

		/// <summary>
		/// firstBitHalf tells which Manchester half the generator emits next. halfBitTime is the
		/// length of each half and timePerSample the simulated seconds added per generated sample.
		/// </summary>
		private bool firstBitHalf   = true;
		private double halfBitTime	= ThdrTime,
			timePerSample			= 1;

		private bool analyzerNumberSet = false;
		private int analyzerNumber = 0;
		/// <summary>
		/// Indexed by channel number; RenderData outlines frame boxes in the scio channel's color.
		/// </summary>
		private Color[] signalColors;
		private string settingsFilePath;
		/// <summary>
		/// Stays null until Setup calls Load.
		/// </summary>
		private UNIOAnalyzerSettings settings = null;

		// This is the data the user selected to analyze.
		private AcquisitionResults results = null;
		/// <summary>
		/// Graph geometry cached by RenderTop for RenderData, the tick-mark code and the
		/// frame-range helpers.
		/// </summary>
		private GraphParamaters info = null;

		/// <summary>
		/// Kept so that StartAnalysis can refuse to start a second decode while one is still
		/// running.
		/// </summary>
		private Thread analyzerThread = null;

		// This array holds the key actions for the current analysis.
		private List<UNIOFrame> frameList = null;

		/// <summary>
		/// Progress is reported as a fraction from 0 to 1 every 100000 samples, and completion once
		/// decoding ends; both events are raised on the analyzer thread.
		/// </summary>
		public event OnAnalyzerProgressDelegate OnAnalyzerProgress;
		public event OnAnalyzerCompleteDelegate OnAnalyzerComplete;

		// These are stored as class variables to avoid passing them around all the time.
		private double graphTopY, graphBottomY, graphMidY;

		// These are the variables used to simulate the UNI/O bus
		private int scioMask, scioDataIndex, scioCommandIndex, bitNumber, byteNumber;
		/// <summary>
		/// scioData holds the scripted bytes back to back. scioCommandLen holds each command's byte
		/// count, and a zero entry ends the script.
		/// </summary>
		private int[] scioData, scioCommandLen;
		/// <summary>
		/// Seconds spent so far in the current timed generator state, and the duration that state
		/// waits for.
		/// </summary>
		private double currentWait, targetWait;

		// This is used for displaying the data.
		private int mask;


		public string Name
		{
			get
			{
				return "UNI/O® Bus";
			}
		}


		public string ToolTip
		{
			get
			{
				return "Use this analyzer to decode UNI/O® bus information in your data.";
			}
		}

		public string SettingsFileInUse
		{
			get
			{
				return settingsFilePath;
			}
		}

		
		/// <summary>
		/// Needs frameList from a finished analysis. Each frame becomes one line holding its start
		/// time and the full label, which is compression 0.
		/// </summary>
		public string GetCsvData()
		{
			List<string> lines = new List<string>();

			// Add the header
			lines.Add("Time [s],Event" + Environment.NewLine);
			foreach (UNIOFrame f in frameList)
			{
				// The cast to double comes before the division so the fraction is not truncated to
				// zero. For example, sample 2000 of 10000 in a 0.01 s capture with 0.001 s
				// pre-trigger gives 0.2 × 0.01 − 0.001 = 0.001 s.
				double timeStamp = (double)(f.displayStartingSample) / results.TotalSamples * results.TotalTimeS - results.PreTriggerTimeS;
				string time = String.Format("\"{0:0.0000000}\"", timeStamp);

				string val = "," + GetFormattedValue(f.data, f.type, 0);

				lines.Add(time + val + Environment.NewLine);
			}
			// Every line already ends in a newline, so the lines are joined with an empty
			// separator.
			return String.Join("", lines.ToArray());
		}


		/// <summary>
		/// This constructor is called when a new analyzer is added to a channel list.
		/// </summary>
		public UNIOAnalyzer()
		{
		}


		public void Setup(string path, int _analyzerNumber, Color[] _signalColors)
		{
			signalColors = _signalColors;
			analyzerNumber = _analyzerNumber;
			analyzerNumberSet = true;

			// The path is concatenated directly, so it must already end with a directory
			// separator. Analyzer number 2 gives "unio_analyzer2.settings".
			settingsFilePath = path + "unio_analyzer" + analyzerNumber + ".settings";
			Load();
		}


		private void Save()
		{
			// FileMode.Create replaces any existing settings file.
			Stream stream = File.Open(settingsFilePath, FileMode.Create);
			DataContractSerializer serializer = new DataContractSerializer(typeof(UNIOAnalyzerSettings));
			serializer.WriteObject(stream, settings);
			stream.Close();
			// The scio channel may have changed, so the masks and script are rebuilt after every
			// save.
			UpdateSimulationData();
		}


		private void Load()
		{
			// A missing file gets default settings, which are written out at once so later loads
			// find a file.
			if (!File.Exists(settingsFilePath))
			{
				settings = new UNIOAnalyzerSettings();
				Save();
			}
			else
			{
				Stream stream = File.Open(settingsFilePath, FileMode.Open);
				DataContractSerializer serializer = new DataContractSerializer(typeof(UNIOAnalyzerSettings));
				try
				{
					settings = (UNIOAnalyzerSettings)serializer.ReadObject(stream);
				}
				catch
				{
					// The stream is closed before Save, because Save reopens the same path with
					// FileMode.Create. An unreadable file is overwritten with defaults.
					stream.Close();
					settings = new UNIOAnalyzerSettings();
					Save();
					return;
				}
				stream.Close();
				UpdateSimulationData();
			}
		}



		/// <summary>
		/// Returns true only when the dialog reports success and the settings have been saved.
		/// </summary>
		public bool EditSettings(Window owner, bool useGlass, string[] signalNames, int[] signalIndexesAlreadyInUse, bool inSimulationMode)
		{
			if (!analyzerNumberSet)
			{
				throw new Exception();
			}

			UNIOAnalyzerEditWindow thisWindow = new UNIOAnalyzerEditWindow(owner, useGlass, settings,
				signalNames, signalIndexesAlreadyInUse, inSimulationMode);

			if (thisWindow.CantContinue)
			{
				// Rereads the file so the in-memory settings match what is saved, dropping any
				// changes made to the object.
				Load();
				return false;
			}
			thisWindow.ShowDialog();

			if (thisWindow.WasSuccessful)
			{
				Save();
				return true;
			}
			else
			{
				Load();
				return false;
			}
		}


		public int[] GetSignalIndexesInUse()
		{
			if (!analyzerNumberSet)
			{
				throw new Exception();
			}

			// Only one channel is used, so the array has a single entry, the scio index.
			int[] ret = new int[1];
			ret[0] = settings.scio;

			return ret;
		}

		
		public string[] GetSuggestedSignalNames()
		{
			if (!analyzerNumberSet)
			{
				throw new Exception();
			}

			string[] ret = new string[1];
			ret[0] = "UNI/O SCIO";
			return ret;
		}

		
		public string[] GetProtocolLabels()
		{
			if (!analyzerNumberSet)
			{
				throw new Exception();
			}

			string[] ret = new string[1];
			ret[0] = "UNI/O SCIO";
			return ret;
		}


		/// <summary>
		/// At 800000 samples/s the generator's half bit is 50 µs, so a bit lasts 100 µs, the
		/// longest bit period the decoder accepts.
		/// </summary>
		public int GetMinimumSimulationRate()
		{
			return 800000;
		}


		/// <summary>
		/// Must be called before GenerateSimulatedData. With targetWait at 0, the Initial state
		/// completes on the very first generated sample.
		/// </summary>
		public void SetupForSimualtedData(int samplesPerS)
		{
			samplesPerSForSimulation = samplesPerS;
			// For example, 8000000 samples/s gives 125 ns per sample.
			timePerSample = 1.0 / samplesPerSForSimulation;
			unioState = UNIOState.Initial;
			scioDataIndex = 0;
			scioCommandIndex = 0;
			currentWait = 0;
			targetWait = 0;
		}


		public void GenerateSimulatedData(ref byte existingData)
		{
			// Clears only this analyzer's channel bit and then ORs in the generated bit, so bits
			// from other channels are kept.
			existingData = (byte)(existingData & mask);
			existingData = (byte)(existingData | GenerateUNIOByte());
		}


		private void UpdateSimulationData()
		{
			int j = 0, k = 0;

			// scioMask selects the channel bit, and mask keeps every other bit. For scio 3,
			// scioMask is 0x08 and mask is 0xF7.
			scioMask = (1 << settings.scio);
			mask = 0xff;
			mask &= ~scioMask;
			currentWait = 0;

			// UNI/O Data
			scioData = new int[64];
			// Four of the 16 entries are used. The zero entries after them tell GenerateUNIOByte
			// that the script has ended.
			scioCommandLen = new int[16];
			for (int i = 0; i < 16; i++)
				scioCommandLen[i] = 0;

			j = 0;
			k = 0;

			// Command 1
			scioData[j++] = 0xa0;
			scioData[j++] = 0x05;
			scioData[j++] = 0x00;
			scioCommandLen[k++] = 3;

			// Command 2
			scioData[j++] = 0xa0;
			scioData[j++] = 0x96;
			scioCommandLen[k++] = 2;

			// Command 3
			scioData[j++] = 0xa0;
			scioData[j++] = 0x05;
			scioData[j++] = 0x02;
			scioCommandLen[k++] = 3;
			
			// Command 4
			scioData[j++] = 0xa0;
			scioData[j++] = 0x6c;
			scioData[j++] = 0x00;
			scioData[j++] = 0x3c;
			// The index j++ is evaluated before the right-hand j, so each fill slot holds its own
			// index plus one: slot 12 gets 13, and so on up to slot 27, which gets 28.
			scioData[j++] = j;
			scioData[j++] = j;
			scioData[j++] = j;
			scioData[j++] = j;
			scioData[j++] = j;
			scioData[j++] = j;
			scioData[j++] = j;
			scioData[j++] = j;
			scioData[j++] = j;
			scioData[j++] = j;
			scioData[j++] = j;
			scioData[j++] = j;
			scioData[j++] = j;
			scioData[j++] = j;
			scioData[j++] = j;
			scioData[j++] = j;
			// 4 leading bytes plus 16 fill bytes make 20. The script uses 28 of the 64 slots.
			scioCommandLen[k++] = 20;
		}


		/// <summary>
		/// Each call stands for one sample. Every timed state adds timePerSample to currentWait and
		/// acts only once that reaches targetWait, then resets currentWait. The returned byte can
		/// only have the scioMask bit set.
		/// </summary>
		private byte GenerateUNIOByte()
		{
			int ret = 0;
			// Keeps the index inside the array. Initial also resets it before each pass of the
			// script.
			if (scioDataIndex >= scioData.Length) scioDataIndex = 0;

			switch (unioState)
			{
				case UNIOState.Initial:
					currentWait += timePerSample;
					if (currentWait >= targetWait)
					{
						scio = Binary.High;
						unioState = UNIOState.Idle;
						currentWait = 0;
						// Below 8 MHz a half bit lasts 40 samples. samplesPerSForSimulation / 40
						// is integer division, so 1000000 gives 25000 and a 40 µs half bit. At 8
						// MHz and above it stays at ThdrTime, which is also 40 samples at exactly
						// 8 MHz.
						if (samplesPerSForSimulation < 8000000)
							halfBitTime = 1.0 / (samplesPerSForSimulation / 40);
						else
							halfBitTime = ThdrTime;
						scioCommandIndex = 0;
						scioDataIndex = 0;
					}
					break;
				// Lasts one sample: it drives Low and starts the 700 µs Standby wait.
				case UNIOState.Idle:
					scio = Binary.Low;
					unioState = UNIOState.Standby;
					targetWait = 700e-6;
					break;
				// After the 700 µs Low, the line goes High and Thdr waits 6 µs.
				case UNIOState.Standby:
					currentWait += timePerSample;
					if (currentWait >= targetWait)
					{
						scio = Binary.High;
						currentWait = 0;
						targetWait = 6e-6;
						unioState = UNIOState.Thdr;
					}
					break;
				// Reached after every command except the last. It ends the same way as Standby but
				// after its own shorter wait, so no new 700 µs Standby precedes the next header.
				case UNIOState.BetwCmds:
					currentWait += timePerSample;
					if (currentWait >= targetWait)
					{
						scio = Binary.High;
						currentWait = 0;
						targetWait = 6e-6;
						unioState = UNIOState.Thdr;
					}
					break;
				// The Low driven here lasts one half bit. firstBitHalf is false, so StartHdr first
				// emits only the second half of header bit 0, and this Low serves as that bit's
				// first half: the top bit of 0x55 is 0, which GetBitState starts Low.
				case UNIOState.Thdr:
					currentWait += timePerSample;
					if (currentWait >= targetWait)
					{
						scio = Binary.Low;
						currentWait = 0;
						targetWait = halfBitTime;
						bitNumber = 0;
						firstBitHalf = false;
						unioState = UNIOState.StartHdr;
					}
					break;
				// Emits 0x55 most significant bit first. Bit 8 is High then Low, and bit 9 is Low
				// in both halves. bitNumber advances after each second half, and at 10 the
				// generator moves to Data.
				case UNIOState.StartHdr:
					currentWait += timePerSample;
					if (currentWait >= targetWait)
					{
						switch (bitNumber)
						{
							case 8:
								if (firstBitHalf)
									scio = Binary.High;
								else
									scio = Binary.Low;
								break;
							case 9:
								scio = Binary.Low;
								break;
							default:
								scio = GetBitState(0x55, bitNumber, firstBitHalf);
								break;
						}
						currentWait = 0;
						if (!firstBitHalf)
							bitNumber++;
						firstBitHalf = !firstBitHalf;
						if (bitNumber == 10)
						{
							unioState = UNIOState.Data;
							bitNumber = 0;
							byteNumber = 0;
						}
					}
					break;
				case UNIOState.Data:
					currentWait += timePerSample;
					if (currentWait >= targetWait)
					{
						switch (bitNumber)
						{
							case 8:
								// On a command's last byte, bit 8 is Low then High; otherwise it
								// is High then Low. These match GetBitState's patterns for 0 and
								// 1.
								if (byteNumber == (scioCommandLen[scioCommandIndex] - 1))
								{
									if (firstBitHalf)
										scio = Binary.Low;
									else
										scio = Binary.High;
								}
								else
								{
									if (firstBitHalf)
										scio = Binary.High;
									else
										scio = Binary.Low;
								}
								break;
							case 9:
								// Bit 9 is High then Low on every byte.
								if (firstBitHalf)
									scio = Binary.High;
								else
									scio = Binary.Low;
								break;
							default:
								scio = GetBitState(scioData[scioDataIndex], bitNumber, firstBitHalf);
								break;
						}
						currentWait = 0;
						if (!firstBitHalf)
							bitNumber++;
						firstBitHalf = !firstBitHalf;
						if (bitNumber == 10)
						{
							bitNumber = 0;
							byteNumber++;
							scioDataIndex++;
							if (byteNumber == scioCommandLen[scioCommandIndex])
							{
								scioCommandIndex++;
								// A zero length after the last command sends the generator to
								// Initial. There it waits TssTime plus a half bit, then replays
								// the script from the first command with a fresh Idle and Standby.
								if (scioCommandLen[scioCommandIndex] == 0)
								{
									unioState = UNIOState.Initial;
									targetWait = TssTime + halfBitTime;
								}
								else
								{
									// Otherwise the line is held Low for idleTime plus a half bit,
									// and then the next command's header begins.
									unioState = UNIOState.BetwCmds;
									scio = Binary.Low;
									targetWait = idleTime + halfBitTime;
								}
							}
						}
					}
					break;
			}

			// The output bit is set while the simulated line is Low, and cleared while it is High.
			if (scio == Binary.Low)
				ret |= scioMask;

			return (byte)ret;
		}


		/// <summary>
		/// bitNumber 0 selects the top bit, 0x80. The first half equals the bit and the second half
		/// is its opposite. For 0x55 and bit 1, mask 0x40 is set, so the result is High, then Low.
		/// </summary>
		private Binary GetBitState(int data, int bitNumber, bool firstHalf)
		{
			int tMask = 0;
			tMask = 1 << (7 - bitNumber);
			if (firstHalf)
			{
				if ((data & tMask) != 0)
					return Binary.High;
				else
					return Binary.Low;
			}
			else
			{
				if ((data & tMask) != 0)
					return Binary.Low;
				else
					return Binary.High;
			}
		}


		public void StartAnalysis(AcquisitionResults _results)
		{
			if (!analyzerNumberSet)
			{
				throw new Exception();
			}

			// Only one decode may run at a time. The results are kept for decoding and later for
			// rendering and CSV export.
			if ((analyzerThread != null) && (analyzerThread.IsAlive))
			{
				throw new Exception("thread is still alive");
			}
			results = _results;
			analyzerThread = new Thread(AnalyzerThread);
			analyzerThread.IsBackground = true;
			analyzerThread.Priority = ThreadPriority.AboveNormal;
			analyzerThread.Start();
		}


		private void AnalyzerThread()
		{
			// A new list for each run drops the frames from any earlier analysis before decoding
			// begins.
			frameList = new List<UNIOFrame>();
			DecodeUNIO();

			if (OnAnalyzerComplete != null)
			{
				OnAnalyzerComplete();
			}
		}

		private void DecodeUNIO()
		{
			// This local mask hides the field with the same name and is taken from the settings
			// when decoding starts.
			int scioMask = (1 << settings.scio);
			UNIOState state = UNIOState.Idle;

			// thdrSamples is whole samples. At 8 MHz it is 40.
			int totalSamples = results.TotalSamples,
				i = 0, data = 0, startOfCurrentFrame = 0,
				lastBit = 0, curBit = 0,
				startingSampleOfBit = 0, countingFor = 0,
				thdrSamples = results.SampleRateHz / 200000,
				bitCount = 0;
			
			bool edgeFound = false;
			byte bitPhase = 0;
			int currentSample;
			
			bool rising = false, mak = false, prevScio = false, currentScio = false;
			
			// The timing variables below are in seconds: bitPeriod comes from the start header,
			// and nextEvent and armed drive the bit-phase timer.
			double period = 1.0 / results.SampleRateHz;
			double length, nextEvent = 0, armed = 0, bitPeriod = 0, idleCount = 0;

			List<int> dataRisingEdges = new List<int>();
			List<int> dataFallingEdges = new List<int>();

			for (i = 0; i < totalSamples; i++)
			{
				currentSample = results.data[i];

				prevScio = currentScio;
				currentScio = ((currentSample & scioMask) != 0);

				if (i % 100000 == 0)
				{
					if (OnAnalyzerProgress != null)
					{
						OnAnalyzerProgress((double)i / totalSamples);
					}
				}

				// idleCount measures how long the channel bit has stayed set. At 8 MHz, 600 µs
				// takes 4800 set samples in a row. When the bit then clears, a Standby frame runs
				// from lastBit, the first sample after the previous clear, to i. Decoding restarts
				// in Standby whatever state it was in, and any edges collected so far are
				// discarded.
				if (!currentScio)
				{
					if (idleCount >= standbyTime)
					{
						startOfCurrentFrame = lastBit;
						state = UNIOState.Standby;
						dataRisingEdges.Clear();
						dataFallingEdges.Clear();
						frameList.Add(new UNIOFrame(startOfCurrentFrame, i, dataRisingEdges.ToArray(), dataFallingEdges.ToArray(),
							0, UNIOFrameType.Standby));
					}
					idleCount = 0;
					lastBit = i + 1;
				}
				else
				{
					idleCount += period;
					// Final bit check
					if (i == totalSamples - 1)
					{
						dataRisingEdges.Clear();
						dataFallingEdges.Clear();
						frameList.Add(new UNIOFrame(lastBit, i, dataRisingEdges.ToArray(), dataFallingEdges.ToArray(),
							0, UNIOFrameType.Standby));
					}
				}

				// This switch runs after the standby check, so the clearing sample that ends a
				// standby is also handled by the Standby case below and starts Thdr timing in the
				// same iteration. In Idle, the default case, samples are ignored until a standby
				// is seen; decoding starts in Idle, so everything before the first standby is
				// skipped.
				switch (state)
				{
					case UNIOState.Standby:
						if (!currentScio)
						{
							startingSampleOfBit = i;
							state = UNIOState.Thdr;
						}
						continue;
					case UNIOState.Thdr:
						if (currentScio)
						{
							// The Thdr low must last more than thdrSamples samples, SampleRateHz /
							// 200000, which is 5 µs; shorter lows go back to Standby.
							if ((i - startingSampleOfBit) > thdrSamples)
							{
								state = UNIOState.StartHdr;
								bitCount = 0;
								dataRisingEdges.Clear();
								dataFallingEdges.Clear();
								// countingFor is the rising edge that ended Thdr, from which the
								// header span is measured.
								countingFor = i;
							}
							else
							{
								state = UNIOState.Standby;
							}
						}
						continue;
					case UNIOState.StartHdr:
						if (prevScio != currentScio)
						{
							// Header edges are counted, and only the first eight are kept as tick
							// marks.
							bitCount++;
							if (bitCount < 9)
							{
								if (currentScio)
									dataRisingEdges.Add(i);
								else
									dataFallingEdges.Add(i);
							}
							if (bitCount == 9)
							{
								// With the header the generator emits, eight mid-bit edges follow
								// the edge that ended Thdr, and the ninth edge starts the MAK bit.
								// The span therefore covers eight bit periods. At 8 MHz a
								// 640-sample span gives 640 / 8e6 / 8 = 10 µs.
								length = (double)(i - countingFor) / results.SampleRateHz / 8.0;
								// A bit period outside 10 to 100 µs sends the decoder to Idle
								// until the next standby.
								if ((length < TssTime) || (length > 100e-6))
								{
									state = UNIOState.Idle;
								}
								else
								{
									state = UNIOState.MAKNoSAK;
									bitPeriod = length;
									nextEvent = 0;
									armed = 0;
									edgeFound = false;
									bitPhase = 0;
									// Starting curBit at 8 makes the next two bit windows decode
									// the header's MAK (curBit 9) and SAK (curBit 10).
									curBit = 8;

									frameList.Add(new UNIOFrame(startingSampleOfBit, i, dataRisingEdges.ToArray(), dataFallingEdges.ToArray(),
										(int)(10e-3 / length) , UNIOFrameType.StartHdr));
									dataRisingEdges.Clear();
									dataFallingEdges.Clear();
									startOfCurrentFrame = i;
								}
							}
						}
						continue;
					case UNIOState.MAKNoSAK:
					case UNIOState.DevAddr:
					case UNIOState.Command:
					case UNIOState.Data:
						break;
					default:
						continue;
				}

				// Bit-phase timer: phase 0 is the first quarter period, where bit-boundary edges
				// are ignored. Phases 1 and 2 are quarter-period steps that form the window for
				// the mid-bit edge. Phase 3 waits until nextEvent reaches bitPeriod. Phase 4 is
				// handled in the same sample and ends the bit.
				nextEvent += period;
				armed += period;

				if (bitPhase < 3)
				{
					if (armed >= bitPeriod / 4)
					{
						armed = 0;
						bitPhase++;
					}
				}
				else if (nextEvent >= bitPeriod)
				{
					nextEvent = 0;
					armed = 0;
					bitPhase++;
				}

				if ((bitPhase == 1) || (bitPhase == 2))
				{
					if (prevScio != currentScio)
					{
						// An edge resynchronises the timer: nextEvent jumps to half a period, so
						// the bit ends half a period after this edge. With a 10 µs period and an
						// edge at 5 µs, the bit ends at 10 µs. Further edges while still in phase
						// 2 overwrite rising.
						nextEvent = bitPeriod / 2;
						armed = 0;
						bitPhase = 2;
						if (currentScio)
							dataRisingEdges.Add(i);
						else
							dataFallingEdges.Add(i);
						rising = currentScio;
						edgeFound = true;
					}
				}
				else if (bitPhase == 3)
				{
					// A missing mid-bit edge aborts to Idle. The exception is the window where
					// curBit is 9, the SAK bit, where having no edge means NoSAK.
					if (!edgeFound && (curBit != 9))
						state = UNIOState.Idle;
				}
				else if (bitPhase == 4)
				{
					bitPhase = 0;
					curBit++;
					// Bits 1 to 8 are shifted in most significant first, and a rising mid-bit edge
					// counts as 1. The eighth bit completes the byte, which is stored as a frame
					// of the current state's type.
					if (curBit <= 8)
					{
						data <<= 1;
						if (rising)
							data |= 0x01;
						else
							data &= 0xfe;

						if (curBit == 8)
						{
							switch (state)
							{
								case UNIOState.DevAddr:
									frameList.Add(new UNIOFrame(startOfCurrentFrame, i, dataRisingEdges.ToArray(), dataFallingEdges.ToArray(), data, UNIOFrameType.DevAddr));
									break;
								case UNIOState.Command:
									frameList.Add(new UNIOFrame(startOfCurrentFrame, i, dataRisingEdges.ToArray(), dataFallingEdges.ToArray(), data, UNIOFrameType.Command));
									break;
								case UNIOState.Data:
									frameList.Add(new UNIOFrame(startOfCurrentFrame, i, dataRisingEdges.ToArray(), dataFallingEdges.ToArray(), data, UNIOFrameType.Data));
									break;
							}

							dataRisingEdges.Clear();
							dataFallingEdges.Clear();
							startOfCurrentFrame = i;
						}
					}
					else if (curBit == 9)
					{
						// curBit 9 is the MAK bit. A rising edge records MAK, and mak decides
						// below whether decoding continues after the SAK bit.
						if (rising)
						{
							frameList.Add(new UNIOFrame(startOfCurrentFrame, i, dataRisingEdges.ToArray(), dataFallingEdges.ToArray(), 1, UNIOFrameType.MAK));
							dataRisingEdges.Clear();
							dataFallingEdges.Clear();
							mak = true;
						}
						else
						{
							frameList.Add(new UNIOFrame(startOfCurrentFrame, i, dataRisingEdges.ToArray(), dataFallingEdges.ToArray(), 0, UNIOFrameType.NoMAK));
							dataRisingEdges.Clear();
							dataFallingEdges.Clear();
							mak = false;
						}
						startOfCurrentFrame = i;
					}
					else
					{
						// Here curBit is 10, the SAK bit. After MAK the state moves from MAKNoSAK
						// to DevAddr, then to Command, then to Data, and it stays in Data, so
						// every later byte is Data. After NoMAK the decoder goes to Standby and
						// waits for the bit to clear before a new Thdr.
						if (edgeFound && rising)
						{
							frameList.Add(new UNIOFrame(startOfCurrentFrame, i, dataRisingEdges.ToArray(), dataFallingEdges.ToArray(), 1, UNIOFrameType.SAK));
							dataRisingEdges.Clear();
							dataFallingEdges.Clear();
						}
						else
						{
							frameList.Add(new UNIOFrame(startOfCurrentFrame, i, dataRisingEdges.ToArray(), dataFallingEdges.ToArray(), 0, UNIOFrameType.NoSAK));
							dataRisingEdges.Clear();
							dataFallingEdges.Clear();
						}
						startOfCurrentFrame = i;
						curBit = 0;
						if (mak)
						{
							switch (state)
							{
								case UNIOState.MAKNoSAK:
									state = UNIOState.DevAddr; break;
								case UNIOState.DevAddr:
									state = UNIOState.Command; break;
								case UNIOState.Command:
									state = UNIOState.Data; break;
							}
						}
						else
						{
							state = UNIOState.Standby;
						}
						data = 0;
					}
					edgeFound = false;
				}
			}
		}


		public void RenderBottom(DrawingContext[] dcs, GraphParamaters graphParamaters)
		{
			// do nothing intentionally
		}


		public void RenderTop(DrawingContext[] dcs, GraphParamaters graphParamaters)
		{
			if (!analyzerNumberSet)
			{
				throw new Exception();
			}
			// Needs a finished analysis, and one drawing context for each of the 8 channel bits.
			if ((results == null) || (frameList == null))
			{
				throw new Exception();
			}
			if (dcs.Length != 8)
			{
				throw new Exception();
			}

			info = graphParamaters;

			// Cache some important information about the graph
			graphTopY = 5.0;
			graphBottomY = info.GraphHeightPx - 5;
			// For example, a 100 px graph gives a bottom of 95 and a middle of (int)(45 + 5) + 0.5
			// = 50.5; the half pixel puts one-pixel strokes on pixel centres.
			graphMidY = (int)((graphBottomY - graphTopY) / 2.0 + graphTopY) + 0.5;

			int firstFrame = 0, finalFrame = 0;
			// When no frame overlaps the visible time range, nothing is drawn.
			if (!GetStartingFrameIfItExists(ref firstFrame))
			{
				return;
			}
			finalFrame = GetEndingFrame(firstFrame);

			RenderData(dcs, firstFrame, finalFrame);
			RenderEdgeTickMarks(dcs[settings.scio], firstFrame, finalFrame);
		}


		private void RenderData(DrawingContext[] dcs, int startingFrame, int endingFrame)
		{
			UNIOFrame f;
			FormattedText theText;

			PolyBezierSegment boxSegment, tabSegment;
			PathFigure figure;
			PathGeometry geometry;
			SolidColorBrush fillBrush;
			Color bottomColor, topColor;
			LinearGradientBrush topBrush;
			double startingFrameTimeS = 0, endingFrameTimeS = 0;

			if (startingFrame < 0)
			{
				throw new Exception("startingFrame is " + startingFrame);
			}
			if (startingFrame > endingFrame)
			{
				throw new Exception("startingFrame is " + startingFrame + " and endingFrame is " + endingFrame);
			}
			if (frameList == null)
			{
				throw new Exception("frameList is null");
			}
			if (endingFrame >= frameList.Count)
			{
				throw new Exception("endingFrame is " + endingFrame + " and frameList.Count is " + frameList.Count);
			}

			for (int i = startingFrame; i <= endingFrame; i++)
			{
				f = frameList[i];
				startingFrameTimeS = f.displayStartingSample / info.SamplesPerS;

				// A frame that starts before the previous frame's end is clipped to that end, so
				// the boxes do not overlap.
				if ((i > startingFrame) && (startingFrameTimeS < endingFrameTimeS))
				{
					startingFrameTimeS = endingFrameTimeS;
				}

				endingFrameTimeS = f.displayEndingSample / info.SamplesPerS;

				double periodS = endingFrameTimeS - startingFrameTimeS;
				double periodPx = periodS * info.PxPerS;

				// Leaves a 5 px margin. A null result means even the shortest label is too wide,
				// and the frame gets no box.
				theText = GetFormattedText(f.data, f.type, periodPx - 5);

				if (theText != null)
				{
					double left = (startingFrameTimeS - info.GraphStartingTimeS) * info.PxPerS;
					int width = (int)periodPx;
					double height = 16;
					double radius = 6;
					double top = -2.5;
					// width is truncated, so centered keeps the box centred on the frame span, and
					// it is then snapped to a half pixel.
					double centered = left + periodPx / 2.0 - width / 2.0;
					centered = (int)centered + 0.5;

					// GetRoundedRectangle throws when width is under 12, which is twice the
					// radius.
					boxSegment = GetRoundedRectangle(centered, top, width, height, radius);
					boxSegment.IsStroked = true;

					figure = new PathFigure();
					// Starting the figure at the segment's last point lets the curves return to it
					// and close the outline.
					figure.StartPoint = boxSegment.Points[boxSegment.Points.Count - 1];
					figure.Segments.Add(boxSegment);

					geometry = new PathGeometry();
					geometry.Figures.Add(figure);
					geometry.Freeze();

					// A translucent black fill, with a one-pixel outline in the channel's color.
					fillBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(200, 0, 0, 0));
					dcs[settings.scio].DrawGeometry(fillBrush, new System.Windows.Media.Pen(new SolidColorBrush(signalColors[settings.scio]), 1), geometry);

					// The tab is inset half a pixel and covers the top half of the box with a
					// gradient from gray to black at 90 degrees.
					tabSegment = GetRoundedTab(centered + 0.5, top + 0.5, width - 1, height / 2 - 0.5, radius - 0.5);
					tabSegment.IsStroked = false;
					figure = new PathFigure();
					figure.StartPoint = tabSegment.Points[tabSegment.Points.Count - 1];
					figure.Segments.Add(tabSegment);

					geometry = new PathGeometry();
					geometry.Figures.Add(figure);
					geometry.Freeze();

					bottomColor = new Color();
					topColor = new Color();
					bottomColor.R = 0; bottomColor.G = 0; bottomColor.B = 0; bottomColor.A = 255;
					topColor.R = 150; topColor.G = 150; topColor.B = 150; topColor.A = 255;

					if (settings.scio < 0)
					{
						throw new Exception("settings.scio is " + settings.scio);
					}
					if (settings.scio >= dcs.Length)
					{
						throw new Exception("settings.scio is " + settings.scio + " and dcs.Length is " + dcs.Length);
					}
					topBrush = new LinearGradientBrush(topColor, bottomColor, 90);
					dcs[settings.scio].DrawGeometry(topBrush, null, geometry);

					// The label is centred on the frame's full span.
					dcs[settings.scio].DrawText(theText, new Point(left + periodPx / 2.0 - theText.Width / 2.0, top));
				}
			}
		}


		/// <summary>
		/// Compression 0 is the longest label, 1 is shorter and 2 is the shortest; any other value
		/// throws. The number is formatted in the chosen base even when the label does not use it.
		/// </summary>
		private string GetFormattedValue(int value, UNIOFrameType type, int compression)
		{
			string val = "";
			switch (settings.displayBase)
			{
				case DisplayBase.Octal:
					val = "o" + ConvertToOctal(value);
					break;
				case DisplayBase.Decimal:
					val = value.ToString();
					break;
				case DisplayBase.Hexadecimal:
					val = "0x" + String.Format("{0:x2}", value);
					break;
				case DisplayBase.ASCII:
					// Values from 32 to 127 are shown as a quoted character; anything else is
					// shown as bracketed hex, such as 10 as [0x0a].
					if ((value < 128) && (value > 31))
					{
						val = String.Format("'{0}'", (char)value);
					}
					else
					{
						val = "[0x" + String.Format("{0:x2}", (value)) + "]";
					}
					break;
			}

			switch (type)
			{
				case UNIOFrameType.Standby:
					switch (compression)
					{
						case 0:
							return "Standby Pulse";
						case 1:
							return "Standby";
						case 2:
							return "Stby";
						default:
							throw new Exception("unknown formatted text string size");
					}
				case UNIOFrameType.StartHdr:
					switch (compression)
					{
						case 0:
							// value is in tenths of kHz, so 523 gives "Start Header: 52.3 kHz".
							return "Start Header: " + (value / 10) + "." + (value % 10) + " kHz";
						case 1:
							return "Start Header";
						case 2:
							return "Start Hdr";
						default:
							throw new Exception("unknown formatted text string size");
					}
				case UNIOFrameType.DevAddr:
					switch (compression)
					{
						case 0:
							return "Device Address: " + val;
						case 1:
							return "Dev Addr: " + val;
						case 2:
							return val;
						default:
							throw new Exception("unknown formatted text string size");
					}
				case UNIOFrameType.Command:
					switch (compression)
					{
						case 0:
							return "Command: " + val;
						case 1:
							return "Cmd: " + val;
						case 2:
							return val;
						default:
							throw new Exception("unknown formatted text string size");
					}
				case UNIOFrameType.Data:
					switch (compression)
					{
						case 0:
							return "Data: " + val;
						case 1:
						case 2:
							return val;
						default:
							throw new Exception("unknown formatted text string size");
					}
				case UNIOFrameType.MAK:
					switch (compression)
					{
						case 0:
							return "MAK";
						case 1:
						case 2:
							return "M";
						default:
							throw new Exception("unknown formatted text string size");
					}
				case UNIOFrameType.NoMAK:
					switch (compression)
					{
						case 0:
							return "NoMAK";
						case 1:
						case 2:
							return "/M";
						default:
							throw new Exception("unknown formatted text string size");
					}
				case UNIOFrameType.SAK:
					switch (compression)
					{
						case 0:
							return "SAK";
						case 1:
						case 2:
							return "S";
						default:
							throw new Exception("unknown formatted text string size");
					}
				case UNIOFrameType.NoSAK:
					switch (compression)
					{
						case 0:
							return "NoSAK";
						case 1:
						case 2:
							return "/S";
						default:
							throw new Exception("unknown formatted text string size");
					}
				default:
					throw new Exception("unknown frame type");
			}
		}


		private FormattedText GetFormattedText(int value, UNIOFrameType type, double pxWidth)
		{
			Typeface typeFace = new Typeface("Segoe UI");

			// Tries compression 0, 1 and 2 in turn and returns the first text strictly narrower
			// than pxWidth, or null when none fits.
			for (int i = 0; i < 3; i++)
			{
				string toWrite = GetFormattedValue(value, type, i);

				FormattedText tryText = new FormattedText(
						toWrite,
						System.Globalization.CultureInfo.GetCultureInfo("en-us"),
						FlowDirection.LeftToRight,
						typeFace,
						12,
						System.Windows.Media.Brushes.White);

				if (tryText.Width < pxWidth)
				{
					return tryText;
				}
			}
			return null;
		}


		private string ConvertToOctal(int val)
		{
			bool negative = false;

			if (val < 0)
			{
				negative = true;
				val = -val;
			}

			// Eleven 3-bit groups cover all 32 bits of an int. Leading zero groups are skipped, so
			// 65 gives "101" and 0 gives "0".
			int[] buf = new int[11];
			for (int i = 0; i < 11; i++)
			{
				buf[i] = val & 7;
				val = val >> 3;
			}

			string ret = "";
			bool waitingForData = false;
			if (negative)
				ret += "-";
			for (int i = 10; i >= 0; i--)
			{
				if (waitingForData == false)
				{
					if (buf[i] != 0)
					{
						ret += buf[i];
						waitingForData = true;
					}
				}
				else
				{
					ret += buf[i];
				}
			}
			if (ret == "")
				ret = "0";
			return ret;
		}


		private PolyBezierSegment GetRoundedRectangle(double left, double top, double width, double height, double radius)
		{
			if (width < radius * 2)
			{
				throw new Exception();
			}
			if (height < radius * 2)
			{
				throw new Exception();
			}

			// PolyBezierSegment takes the 24 points three at a time, as two control points and an
			// end point, giving 8 cubic curves. Four of them are the corners; the other four are
			// the sides, whose control points lie on the line so they draw straight. Width and
			// height must each be at least twice the radius.
			PolyBezierSegment roundedRect = new PolyBezierSegment();

			double radius2 = radius / 2.0;

			roundedRect.Points.Add(new Point(left, top + radius2));
			roundedRect.Points.Add(new Point(left + radius2, top));
			roundedRect.Points.Add(new Point(left + radius, top));

			roundedRect.Points.Add(new Point(left + radius, top));
			roundedRect.Points.Add(new Point(left + width - radius, top));
			roundedRect.Points.Add(new Point(left + width - radius, top));

			roundedRect.Points.Add(new Point(left + width - radius2, top));
			roundedRect.Points.Add(new Point(left + width, top + radius2));
			roundedRect.Points.Add(new Point(left + width, top + radius));

			roundedRect.Points.Add(new Point(left + width, top + radius));
			roundedRect.Points.Add(new Point(left + width, top + height - radius));
			roundedRect.Points.Add(new Point(left + width, top + height - radius));

			roundedRect.Points.Add(new Point(left + width, top + height - radius2));
			roundedRect.Points.Add(new Point(left + width - radius2, top + height));
			roundedRect.Points.Add(new Point(left + width - radius, top + height));

			roundedRect.Points.Add(new Point(left + width - radius, top + height));
			roundedRect.Points.Add(new Point(left + radius, top + height));
			roundedRect.Points.Add(new Point(left + radius, top + height));

			roundedRect.Points.Add(new Point(left + radius2, top + height));
			roundedRect.Points.Add(new Point(left, top + height - radius2));
			roundedRect.Points.Add(new Point(left, top + height - radius));

			roundedRect.Points.Add(new Point(left, top + height - radius));
			roundedRect.Points.Add(new Point(left, top + radius));
			roundedRect.Points.Add(new Point(left, top + radius));

			return roundedRect;
		}


		private PolyBezierSegment GetRoundedTab(double left, double top, double width, double height, double radius)
		{
			if (width < radius * 2)
			{
				throw new Exception();
			}
			if (height < radius)
			{
				throw new Exception();
			}

			// Same top corners as GetRoundedRectangle, but with a square bottom. The 18 points
			// give 6 curves, and height only has to reach the radius.
			PolyBezierSegment roundedRect = new PolyBezierSegment();

			double radius2 = radius / 2.0;

			roundedRect.Points.Add(new Point(left, top + radius2));
			roundedRect.Points.Add(new Point(left + radius2, top));
			roundedRect.Points.Add(new Point(left + radius, top));

			roundedRect.Points.Add(new Point(left + radius, top));
			roundedRect.Points.Add(new Point(left + width - radius, top));
			roundedRect.Points.Add(new Point(left + width - radius, top));

			roundedRect.Points.Add(new Point(left + width - radius2, top));
			roundedRect.Points.Add(new Point(left + width, top + radius2));
			roundedRect.Points.Add(new Point(left + width, top + radius));

			roundedRect.Points.Add(new Point(left + width, top + radius));
			roundedRect.Points.Add(new Point(left + width, top + height));
			roundedRect.Points.Add(new Point(left + width, top + height));

			roundedRect.Points.Add(new Point(left + width, top + height));
			roundedRect.Points.Add(new Point(left, top + height));
			roundedRect.Points.Add(new Point(left, top + height));

			roundedRect.Points.Add(new Point(left, top + height));
			roundedRect.Points.Add(new Point(left, top + radius));
			roundedRect.Points.Add(new Point(left, top + radius));

			return roundedRect;
		}



		// This function sorts out all the tick marks. We have two ways of rendering each tick mark. A big mode and a smaller mode.
		// Because we only want to render the tick marks once, we have to consider all the edges before rendering. For each edge, we
		// check to see if it is sufficiently far away from the surounding edges. If it is, we render it bigger (because we can fit it
		// in there). If it isn't, we render in small mode.
		private void RenderEdgeTickMarks(DrawingContext dc, int startingFrame, int endingFrame)
		{
			// Edge samples from the visible frames are turned into whole pixels and kept in frame
			// order, with rising and falling edges in separate lists.
			List<int> pxRising = new List<int>();
			List<int> pxFalling = new List<int>();

			for (int i = startingFrame; i <= endingFrame; i++)
			{
				foreach (int sample in frameList[i].dataRisingEdges)
				{
					pxRising.Add((int)info.GetPxFromSample(sample));
				}

				foreach (int sample in frameList[i].dataFallingEdges)
				{
					pxFalling.Add((int)info.GetPxFromSample(sample));
				}
			}

			int[] pxRisingArray = pxRising.ToArray();
			int pxRisingArrayLength = pxRisingArray.Length;
			int[] pxFallingArray = pxFalling.ToArray();
			int pxFallingArrayLength = pxFallingArray.Length;

			// When only one list is empty, its render call still draws an empty geometry.
			if ((pxRisingArrayLength == 0) && (pxFallingArrayLength == 0))
			{
				return;
			}

			bool[] renderRising = new bool[pxRisingArrayLength];
			bool[] renderFalling = new bool[pxFallingArrayLength];

			bool precidentRising = false;
			bool renderBig = false;
			// renderBig is passed as precident, and ShouldWeRenderThisPixel can only set it to
			// true. The loop therefore restarts from index 0 at most once, re-checking earlier
			// ticks with the lower 12 px threshold.
			for (int i = 0; i < pxRisingArrayLength; i++)
			{
				renderRising[i] = ShouldWeRenderThisPixel(i, ref pxRisingArray, pxRisingArrayLength, 15, 12, ref renderBig);
				if (renderBig != precidentRising)
				{
					i = -1;
					precidentRising = renderBig;
				}
			}

			bool precidentFalling = false;
			renderBig = false;
			for (int i = 0; i < pxFallingArrayLength; i++)
			{
				renderFalling[i] = ShouldWeRenderThisPixel(i, ref pxFallingArray, pxFallingArrayLength, 15, 12, ref renderBig);
				if (renderBig != precidentFalling)
				{
					i = -1;
					precidentFalling = renderBig;
				}
			}

			// Only ticks whose flag is true are drawn, and every drawn tick has the same size.
			RenderRising(dc, pxRisingArray, renderRising);
			RenderFalling(dc, pxFallingArray, renderFalling);
		}


		// This subroutine is confusing enough that I'll explain what it does. We can display two sizes of tick marks: big and small.
		// If a tick is big, it can hold the whole tick with nothing to spare, and the ticks to the left and right of it should be rendered
		// small. This subroutine is for checking to see if some edge has room for a big tick, and if it doesn't, whether its neighboring
		// edges have room for big ticks. The subroutine will return true if the tick should be rendered big.
		private bool ShouldWeRenderThisPixel(
			// The index of the tick currently being evaluated
			int i,
		    // The tick array
			ref int[] pixelArray,
			// The length of the tick array
			int length,
			// The width of the tick when rendered big
			int distCutoff,
			// The width of the tick when rendered in small mode
			int distCutoffLowered,
			// This is true if the last tick was rendered big.
			ref bool precident)
		{
			// For example, ticks at 10, 30 and 42 px with precident false: index 0 has a gap of
			// 20, above 15, so true. Index 1 has gaps of 20 and 12, not both above 15, so false.
			// Index 2 has a gap of 12, not above 12, so false. Gaps are differences between
			// neighbouring entries.
			if (length == 1)
			{
				//There's only one tick, there's room for it no matter what.
				return true;
			}
			else if (length == 2)
			{
				if (pixelArray[1] - pixelArray[0] > distCutoff)
				{
					// There are only two ticks, there's room for one to be a big one.
					return true;
				}
				else if ((pixelArray[1] - pixelArray[0] > distCutoffLowered) && precident)
				{
					// There are only two ticks, and the first tick was big. We'll make the other tick big too.
					return true;
				}
				else
				{
					return false;
				}
			}
			else
			{
				if (i == 0)
				{
					// We're evaluating the first tick
					if (pixelArray[1] - pixelArray[0] > distCutoff)
					{
						// This tick has room to be big because its right neighbor is far away.
						return true;
					}
					else if ((pixelArray[1] - pixelArray[0] > distCutoffLowered) && precident)
					{
						// This tick has room to be bigger than before because its right neighbor is far away (but not as
						// far away), and the tick to its left is big. This tick has to be big if the one to its left is.
						return true;
					}
					else
					{
						// This tick's neighbor is too close for it to be big.
						return false;
					}
				}
				else
				{
					// We're evaluating all ticks but the frst one.
					if (i == (length - 1))
					{
						// We're evaluating the last tick. All the logic is the same, I have to do this because the i - 1 and i + 1
						// indexes won't work for the algorithm.
						if (pixelArray[i] - pixelArray[i - 1] > distCutoff)
						{
							return true;
						}
						else if ((pixelArray[i] - pixelArray[i - 1] > distCutoffLowered) && precident)
						{
							return true;
						}
						else
						{
							return false;
						}
					}
					else
					{
						// Only a middle tick with both gaps above distCutoff sets precident, and
						// that changes the caller's renderBig.
						int distLeft = pixelArray[i] - pixelArray[i - 1];
						int distRight = pixelArray[i + 1] - pixelArray[i];

						if ((distLeft > distCutoff) && (distRight > distCutoff))
						{
							precident = true;
							return true;
						}
						else if ((distLeft > distCutoffLowered) && (distRight > distCutoffLowered) && precident)
						{
							return true;
						}
						else
						{
							return false;
						}
					}
				}
			}
		}


		private void RenderRising(DrawingContext dc, int[] pxs, bool[] renderPxs)
		{
			// Draws each flagged tick as a triangle 10 px wide and 5 px tall, centred on
			// graphMidY. Y grows downward, so the apex sits above. All triangles are filled white
			// with no stroke and go into one frozen geometry drawn in one call.
			int count = pxs.Length;
			List<PathFigure> figures = new List<PathFigure>();

			for (int i = 0; i < count; i++)
			{
				if (renderPxs[i])
				{
					Point[] lines = new Point[4];

					double dist = 5;
					lines[0] = new Point(pxs[i] + 0.5 - dist, graphMidY + dist / 2.0 + 0.5);
					lines[1] = new Point(pxs[i] + 0.5, graphMidY - dist / 2.0 + 0.5);
					lines[2] = new Point(pxs[i] + 0.5 + dist, graphMidY + dist / 2.0 + 0.5);
					lines[3] = lines[0];

					PathFigure figure = new PathFigure();
					figure.StartPoint = lines[0];
					figure.Segments.Add(new PolyLineSegment(lines, false));
					figures.Add(figure);
				}
			}

			PathGeometry geometry = new PathGeometry();
			foreach (PathFigure figure in figures)
			{
				geometry.Figures.Add(figure);
			}
			geometry.Freeze();

			dc.DrawGeometry(System.Windows.Media.Brushes.White, null, geometry);
		}


		private void RenderFalling(DrawingContext dc, int[] pxs, bool[] renderPxs)
		{
			// Same as RenderRising, but the apex is below graphMidY, pointing down for falling
			// edges.
			int count = pxs.Length;
			List<PathFigure> figures = new List<PathFigure>();

			for (int i = 0; i < count; i++)
			{
				if (renderPxs[i])
				{
					Point[] lines = new Point[4];

					double dist = 5;
					lines[0] = new Point(pxs[i] + 0.5 - dist, graphMidY - (dist / 2.0) + 0.5);
					lines[1] = new Point(pxs[i] + 0.5, graphMidY + (dist / 2.0) + 0.5);
					lines[2] = new Point(pxs[i] + 0.5 + dist, graphMidY - (dist / 2.0) + 0.5);
					lines[3] = lines[0];

					PathFigure figure = new PathFigure();
					figure.StartPoint = lines[0];
					figure.Segments.Add(new PolyLineSegment(lines, false));
					figures.Add(figure);
				}
			}

			PathGeometry geometry = new PathGeometry();
			foreach (PathFigure figure in figures)
			{
				geometry.Figures.Add(figure);
			}
			geometry.Freeze();

			dc.DrawGeometry(System.Windows.Media.Brushes.White, null, geometry);
		}


		// This sets the starting frame to the first frame that will be rendered. If there are no frames to render, it returns false.
		private bool GetStartingFrameIfItExists(ref int startingFrame)
		{
			int i;
			// Returns false for an empty list, when every frame ends before the view, or when the
			// first frame ending inside the view actually starts after it.
			int len = frameList.Count;

			if (len == 0)
			{
				return false;
			}

			// First find the start
			for (i = 0; i < len; i++)
			{
				// The comparison is strict, so a frame that ends exactly at the graph's start time
				// is skipped.
				double finalSampleInFrameTimeS = frameList[i].displayEndingSample / info.SamplesPerS;
				if (finalSampleInFrameTimeS > info.GraphStartingTimeS)
				{
					break;
				}
			}

			if (i == len)
			{
				// All the frames are before the visible area
				return false;
			}

			double firstSampleInFrameTimeS = frameList[i].displayStartingSample / info.SamplesPerS;

			if (firstSampleInFrameTimeS > info.GraphEndingTimeS)
			{
				// All the frames are after the visible area
				return false;
			}

			startingFrame = i;
			return true;
		}


		// This assumes that GetStartingFrameIfItExists returned true, taking the corrected starting
		// frame as the input argument.
		private int GetEndingFrame(int startingFrame)
		{
			int j;
			int len = frameList.Count;
			// startingFrame starts no later than GraphEndingTimeS, so the scan passes it and j - 1
			// is never below startingFrame. If no frame starts after the view, the last index is
			// returned.
			for (j = startingFrame; j < len; j++)
			{
				double firstSampleInFrameTimeS = frameList[j].displayStartingSample / info.SamplesPerS;
				if (firstSampleInFrameTimeS > info.GraphEndingTimeS)
				{
					break;
				}
			}

			// Assert at least the one frame...
			return (j - 1);
		}

	}
}
