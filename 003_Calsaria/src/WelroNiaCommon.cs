/*
 * Housekeeping and device discovery for WelroNia: stopping the background thread, resetting
 * sampling, releasing ports and devices, and scanning one port for devices. Each scan probes a bus
 * address by letting a fresh WelroNiaSampler read the device code into a placeholder
 * WelroNiaDevice, then turns what answered into a list of devices. Bus-master devices get a serial
 * number built from their type and the port index, and multi-channel or multi-axis devices are
 * followed by extra split devices. Remote devices at addresses 1 to 8 are resolved through the
 * shared eAddressScanState array: a Check method marks an address Assumed or Free, a Validate
 * method promotes it to Validated or frees it, and only then is its serial number read.
 */
using System;
using System.Collections.Generic;

namespace Calsaria {
	public partial class WelroNia : IFWelroNia {

		/// <summary>
		/// Non-blocking stop request meant to be polled: returns true once no background thread
		/// remains. A Started thread is only asked to stop by moving it to StopPending, and false
		/// is returned until the thread itself reports Stopped.
		/// </summary>
		private Boolean BackgroundProgramStop () {
			if (BackgroundThread != null) {
				// The thread reference is dropped only after the thread has reached Stopped, so a
				// later start sees no thread.
				if (eBackgroundThreadState == WelroNiaThreadState.Stopped) {
					this.BackgroundThread = null;
					return true;
				}

				// Any state other than Started or Stopped, StopPending included, is left alone and
				// still reports false.
				if (eBackgroundThreadState == WelroNiaThreadState.Started) {
					eBackgroundThreadState = WelroNiaThreadState.StopPending;
				}

				return false;
			} else {
				// No thread at all counts as already stopped.
				return true;
			}
		}

		/// <summary>
		/// Empties every selected port's queues and detaches its sampler, then clears all sampling
		/// flags so nothing is marked as running.
		/// </summary>
		private void ResetSampling () {
			for (int n = 0; n < aSelectedPorts.Count; n++) {
				aSelectedPorts[n].ClearQueues ();
				aSelectedPorts[n].cSampler = null;
			}

			// The flags are cleared after the port loop, once every port has been reset.
			fSampling = false;
			fSamplingDisplayAngle = false;
			fSamplingRawCalibValues = false;
			fSamplingTemperature = false;
		}

		/// <summary>
		/// Drops the device list by replacing it with a new empty list; the devices themselves are
		/// not called.
		/// </summary>
		private void DisposeDevices () {
			aSelectedDevices = new List<WelroNiaDevice> ();

			// Collect, wait for finalizers, then collect again, so objects freed by finalizers in
			// the first pass are reclaimed in the second.
			GC.Collect ();
			GC.WaitForPendingFinalizers ();
			GC.Collect ();
		}

		/// <summary>
		/// Closes and disposes every selected port, then replaces the list with an empty one and
		/// forces a collection.
		/// </summary>
		private void DisposePorts () {
			try {
				for (int n = 0; n < aSelectedPorts.Count; n++) {
					// Each port is closed before it is disposed.
					aSelectedPorts[n].Close ();
					aSelectedPorts[n].Dispose ();
				}

				aSelectedPorts = new List<WelroNiaPort> ();
				GC.Collect ();
				GC.WaitForPendingFinalizers ();
				GC.Collect ();
			} catch (Exception Ex) {
				// An exception from any port ends the whole method here: later ports are not
				// closed and the list is not replaced. The error is only traced with a timestamp.
				WelroNiaTrace.TraceString (true, WelroNiaTrace.DateTimeToString (WelroNiaTimer.DateTimeNow ()) + " DisposePorts () <--- Catch ---> { " + Ex.Message + " } ");
			}
		}

		/// <summary>
		/// Asks every selected device to drop its sampled values; null entries in the list are
		/// skipped.
		/// </summary>
		private void DisposeSampledValues () {
			for (int n = 0; n < aSelectedDevices.Count; n++) {
				if (aSelectedDevices[n] != null) {
					aSelectedDevices[n].DisposeSampledValues ();
				}
			}
		}

		/// <summary>
		/// Enumerator used when building serial numbers for bus-master devices. It is the port
		/// index, so the same port always yields the same value.
		/// </summary>
		private int _NextEnumerator (WelroNiaPort cPort) {
			return cPort.nPortIndex;
		}

		/// <summary>
		/// Probes address 255 once with the given message type. Returns an empty list unless a
		/// valid LevelAdaptor answers; otherwise the list is the adaptor followed by its Single and
		/// Differential split devices, three entries in all.
		/// </summary>
		private List<WelroNiaDevice> _ScanDevicesAtPort_LevelAdaptor (WelroNiaPort cPort, WelroNiaMsgType eMsgType, Int64 nListTag) {
			List<WelroNiaDevice> aPortDevices;
			WelroNiaDevice cSenseDevice;
			WelroNiaDevice cSplitDevice;
			WelroNiaSampler cSampler;

			aPortDevices = new List<WelroNiaDevice> ();

			// A closed port gives an empty list and sends nothing.
			if (cPort.IsOpen () == false) {
				return aPortDevices;
			}

			// The message type must be set on the port before the probe, because the sampler uses
			// the port's current framing.
			cPort.AssignMsgType (eMsgType);
			// Address 255 with a None type is a placeholder; ReadDeviceCode fills its sensors
			// entry with whatever type answered.
			cSenseDevice = new WelroNiaDevice (null, WelroNiaDeviceType.None, cPort, 255, 1);

			cSampler = new WelroNiaSampler (this);
			cSampler.ReadDeviceCode (WelroNiaSampler.aDevices (cSenseDevice), cPort.OneMessageLocalTime (), cPort.OneMessageLocalTime ());

			if (cSenseDevice.cSensorsEntry.eType == WelroNiaDeviceType.LevelAdaptor) {
				// The adaptor has no serial of its own here, so one is made from its type and the
				// port index, and it gets no relay or parent.
				cSenseDevice.cSensorsEntry.cSerialNr = WelroNiaSensorsEntry.DeviceTypeAndEnumeratorToSerialNr (cSenseDevice.cSensorsEntry.eType, _NextEnumerator (cPort));
				cSenseDevice.cSensorsEntry.cRelaisNr = null;
				cSenseDevice.cSensorsEntry.cParentNr = null;

				if (cSenseDevice.cSensorsEntry.IsValid () == true) {
					aPortDevices.Add (cSenseDevice);

					// The switch can only see LevelAdaptor at this point. Both split devices share
					// the adaptor's sensors entry and differ only in type.
					switch (cSenseDevice.cSensorsEntry.eType) {
						case WelroNiaDeviceType.LevelAdaptor:
							cSplitDevice = new WelroNiaDevice (cPort, cSenseDevice.cSensorsEntry, WelroNiaDeviceType.LevelAdaptor_Single);
							aPortDevices.Add (cSplitDevice);

							cSplitDevice = new WelroNiaDevice (cPort, cSenseDevice.cSensorsEntry, WelroNiaDeviceType.LevelAdaptor_Differential);
							aPortDevices.Add (cSplitDevice);
							break;
						default:
							break;
					}
				}
			}

			return aPortDevices;
		}

		/// <summary>
		/// Quick presence test for a legacy device at one RS485 address: up to 5 reads of the
		/// device code. The first answer from the ten listed legacy types marks the address
		/// SingleDeviceAssumed and returns true; anything else, MoreThanOne included, leaves it
		/// Free.
		/// </summary>
		private Boolean LM2000_CheckLegacyDevice (Int32 nRS485Address, WelroNiaPort cPort) {
			WelroNiaSampler cSampler;
			WelroNiaDevice cSenseDevice;

			// A new sampler and placeholder device are used on each attempt, so a failed read
			// leaves nothing behind.
			for (int n = 0; n < 5; n++) {
				cSampler = new WelroNiaSampler (this);
				cSenseDevice = new WelroNiaDevice (null, WelroNiaDeviceType.None, cPort, nRS485Address, 1);
				cSampler.ReadDeviceCode (WelroNiaSampler.aDevices (cSenseDevice), cPort.OneMessageLocalTime (), cPort.OneMessageLocalTime ());

				switch (cSenseDevice.cSensorsEntry.eType) {
					case WelroNiaDeviceType.ZeroPlus:
					case WelroNiaDeviceType.Cube_AxisX:
					case WelroNiaDeviceType.MinilevelNT:
					case WelroNiaDeviceType.Cube_AxisY:
					case WelroNiaDeviceType.Zeromatic21_AxisX:
					case WelroNiaDeviceType.Cube_AxisZ:
					case WelroNiaDeviceType.Zeromatic21_AxisY:
					case WelroNiaDeviceType.Zeromatic22_AxisX:
					case WelroNiaDeviceType.Zeromatic22_AxisY:
					case WelroNiaDeviceType.ClinoPlus:
						eAddressScanState[nRS485Address] = WelroNiaAddressScanState.SingleDeviceAssumed;
						return true;
					default:
						break;
				}
			}

			// All 5 attempts gave no listed type, so the address is released.
			eAddressScanState[nRS485Address] = WelroNiaAddressScanState.Free;
			return false;
		}

		/// <summary>
		/// Second pass after a Check: up to 10 reads at the address. On a listed type the address
		/// becomes SingleDeviceValidated and that type is returned; otherwise the address goes back
		/// to Free and None is returned. Callers read the outcome from eAddressScanState, not only
		/// from the return value.
		/// </summary>
		private WelroNiaDeviceType LM2000_ValidateLegacyDevice (Int32 nRS485Address, WelroNiaPort cPort) {
			WelroNiaSampler cSampler;
			WelroNiaDevice cSenseDevice;

			cSenseDevice = null;

			for (int n = 0; n < 10; n++) {
				cSampler = new WelroNiaSampler (this);
				cSenseDevice = new WelroNiaDevice (null, WelroNiaDeviceType.None, cPort, nRS485Address, 1);
				cSampler.ReadDeviceCode (WelroNiaSampler.aDevices (cSenseDevice), cPort.OneMessageLocalTime (), cPort.OneMessageLocalTime ());

				switch (cSenseDevice.cSensorsEntry.eType) {
					case WelroNiaDeviceType.ZeroPlus:
					case WelroNiaDeviceType.Cube_AxisX:
					case WelroNiaDeviceType.MinilevelNT:
					case WelroNiaDeviceType.Cube_AxisY:
					case WelroNiaDeviceType.Zeromatic21_AxisX:
					case WelroNiaDeviceType.Cube_AxisZ:
					case WelroNiaDeviceType.Zeromatic21_AxisY:
					case WelroNiaDeviceType.Zeromatic22_AxisX:
					case WelroNiaDeviceType.Zeromatic22_AxisY:
					case WelroNiaDeviceType.ClinoPlus:
						eAddressScanState[nRS485Address] = WelroNiaAddressScanState.SingleDeviceValidated;
						return cSenseDevice.cSensorsEntry.eType;
					default:
						break;
				}
			}

			eAddressScanState[nRS485Address] = WelroNiaAddressScanState.Free;
			return WelroNiaDeviceType.None;
		}

		/// <summary>
		/// Asks the device or devices answering at nRS485Address to move to two new addresses,
		/// passing nCriticalDelay along to the sampler. The placeholder is typed MoreThanOne.
		/// </summary>
		private void LM2000_SplitLegacyDevice (Int32 nRS485Address, Int32 nFirstRS485Address, Int32 nCriticalDelay, Int32 nSecondRS485Address, WelroNiaPort cPort) {
			WelroNiaSampler cSampler;
			WelroNiaDevice cSenseDevice;

			cSampler = new WelroNiaSampler (this);
			cSenseDevice = new WelroNiaDevice (null, WelroNiaDeviceType.MoreThanOne, cPort, nRS485Address, 1);
			// Send and receive waits are 3 times the local time of one message, allowing for a
			// longer exchange than a single read.
			cSampler.SplitDeviceAddress (WelroNiaSampler.aDevices (cSenseDevice), nFirstRS485Address, nCriticalDelay, nSecondRS485Address, 3L * cSenseDevice.cPort.OneMessageLocalTime (), 3L * cSenseDevice.cPort.OneMessageLocalTime ());
		}

		/// <summary>
		/// Finds the bus master on the port and its remote devices. If no anchor is given, it keeps
		/// probing until a device answers or the time window runs out. Light, Clino2000 and
		/// extended-frame devices found by the address 255 probe are handed to their own scans,
		/// whose lists are returned instead. A LevelMeter2000 or Clino2000 anchor at address 0
		/// leads to legacy devices at addresses 1 to 8, and a MiniTCFunk anchor leads to
		/// MinilevelNT devices. fDisableAddressResolution is only passed on to the extended-frame
		/// scan.
		/// </summary>
		private List<WelroNiaDevice> _ScanDevicesAtPort_Levelmeter2000 (WelroNiaPort cPort, WelroNiaMsgType eMsgType, WelroNiaDevice cAnchorDevice, Boolean fDisableAddressResolution, Int64 nListTag) {
			List<WelroNiaDevice> aPortDevices;
			WelroNiaDevice cRemoteDevice;
			WelroNiaDevice cLightDevice;
			WelroNiaDevice cSplitDevice;
			WelroNiaSampler cSampler;
			Int64 nInitialTime;

			aPortDevices = new List<WelroNiaDevice> ();

			if (cPort.IsOpen () == false) {
				return aPortDevices;
			}

			// With a caller-supplied anchor the whole discovery loop is skipped and only remote
			// resolution runs.
			if (cAnchorDevice == null) {
				nInitialTime = WelroNiaTimer.DateTimeNow ();

				for (;;) {
					// The loop stops once DelayExpiredSince reports 60000000 elapsed since the
					// start. If it expires before the first pass the anchor stays null, and if it
					// expires later the anchor holds a None type. Either way the result is an
					// empty list.
					if (WelroNiaTimer.DelayExpiredSince (60000000L, nInitialTime) == true) {
						break;
					}

					// First each pass tries the Light framing at address 255, waiting 20 times the
					// local time of one message.
					cPort.AssignMsgType (WelroNiaMsgType.LevelmeterBluemeterLight);
					cLightDevice = new WelroNiaDevice (null, WelroNiaDeviceType.None, cPort, 255, 1);
					cSampler = new WelroNiaSampler (this);
					cSampler.ReadDeviceCode (WelroNiaSampler.aDevices (cLightDevice), 20 * cPort.OneMessageLocalTime (), 20 * cPort.OneMessageLocalTime ());

					switch (cLightDevice.cSensorsEntry.eType) {
						case WelroNiaDeviceType.LevelMeterLight:
						case WelroNiaDeviceType.LevelMeterLight_Single:
						case WelroNiaDeviceType.LevelMeterLight_Differential:
						case WelroNiaDeviceType.BlueMeterLight:
						case WelroNiaDeviceType.BlueMeterLight_Single:
						case WelroNiaDeviceType.BlueMeterLight_Differential:
							// The probed device is passed on, so the delegated scan reuses this
							// read instead of probing again.
							return _ScanDevicesAtPort_LevelmeterBluemeterLight (cPort, WelroNiaMsgType.LevelmeterBluemeterLight, cLightDevice, nListTag);

						case WelroNiaDeviceType.Clino2000:
						case WelroNiaDeviceType.Clino2000_Single:
						case WelroNiaDeviceType.Clino2000_Differential:
							return _ScanDevicesAtPort_Clino2000 (cPort, WelroNiaMsgType.Clino2000, cLightDevice, nListTag);

						case WelroNiaDeviceType.NivelSWISS_D:
						case WelroNiaDeviceType.BlueMETER:
						case WelroNiaDeviceType.BlueMETER_SIGMA:
						case WelroNiaDeviceType.BlueCLINO:
						case WelroNiaDeviceType.BlueTC:
						case WelroNiaDeviceType.BlueLEVEL:
						case WelroNiaDeviceType.BlueLEVEL_2D_AxisX:
						case WelroNiaDeviceType.calsariaCLINO_3D_AxisX:
							return _ScanDevicesAtPort_WelroNiaExtFrame (cPort, WelroNiaMsgType.WelroNiaExtFrame_9600, cLightDevice, fDisableAddressResolution, nListTag);

						// Any other type that answered, including ones no case names, is sent to
						// the Light scan. That scan registers only LevelMeterLight or
						// BlueMeterLight and returns an empty list for any other type.
						default:
							if (cLightDevice.cSensorsEntry.eType != WelroNiaDeviceType.None) {
								return _ScanDevicesAtPort_LevelmeterBluemeterLight (cPort, WelroNiaMsgType.LevelmeterBluemeterLight, cLightDevice, nListTag);
							}
							break;
					}

					// Nothing answered the Light probe, so the caller's message type is restored
					// and address 0 is probed with the round-trip time as the wait.
					cPort.AssignMsgType (eMsgType);
					cAnchorDevice = new WelroNiaDevice (null, WelroNiaDeviceType.None, cPort, 0, 1);
					cSampler = new WelroNiaSampler (this);
					cSampler.ReadDeviceCode (WelroNiaSampler.aDevices (cAnchorDevice), cPort.OneMessageRoundtripTime (), cPort.OneMessageRoundtripTime ());

					// Any non-None type at address 0 ends discovery. Whether it is a usable anchor
					// is decided below.
					if (cAnchorDevice.cSensorsEntry.eType != WelroNiaDeviceType.None) {
						break;
					}
				}
			}

			if (cAnchorDevice != null) {
				if ((cAnchorDevice.cSensorsEntry.eType == WelroNiaDeviceType.LevelMeter2000) || (cAnchorDevice.cSensorsEntry.eType == WelroNiaDeviceType.Clino2000)) {
					// The anchor gets a serial from its type and the port index. Remote devices
					// found later store this value as their parent.
					cAnchorDevice.cSensorsEntry.cSerialNr = WelroNiaSensorsEntry.DeviceTypeAndEnumeratorToSerialNr (cAnchorDevice.cSensorsEntry.eType, _NextEnumerator (cPort));
					cAnchorDevice.cSensorsEntry.cRelaisNr = null;
					cAnchorDevice.cSensorsEntry.cParentNr = null;

					if ((cAnchorDevice.cSensorsEntry.eType == WelroNiaDeviceType.LevelMeter2000) || (cAnchorDevice.cSensorsEntry.eType == WelroNiaDeviceType.Clino2000)) {
						aPortDevices.Add (cAnchorDevice);

						// Every address from 1 to 254 is reset to Free before resolution, so
						// states from an earlier scan cannot hide a device. Addresses 0 and 255
						// are not touched.
						for (int n = 1; n < 255; n++) {
							eAddressScanState[n] = WelroNiaAddressScanState.Free;
						}

						// Only addresses 1 to 8 are probed. After this pass each of them is either
						// SingleDeviceAssumed or Free.
						for (int n = 1; n <= 8; n++) {
							if (eAddressScanState[n] == WelroNiaAddressScanState.Free) {
								LM2000_CheckLegacyDevice (n, cPort);
							}
						}

						// Loops until no address in 1..8 is still SingleDeviceAssumed. Validation
						// either promotes an address or frees it; a device that identifies but gives
						// no valid serial keeps its validated address and is left out of the list.
						for (;;) {
							Boolean fDone = true;

							for (int n = 1; n <= 8; n++) {
								if (eAddressScanState[n] == WelroNiaAddressScanState.SingleDeviceAssumed) {
									fDone = false;
									break;
								}
							}

							if (fDone == true) {
								break;
							}

							for (;;) {
								Boolean fFoundOne = false;
								Int32 nAddress = 0;

								// The lowest address still Assumed is handled first. For example,
								// with 2 and 5 Assumed, 2 is validated, then the search runs again
								// and finds 5.
								for (int n = 1; n <= 8; n++) {
									if (eAddressScanState[n] == WelroNiaAddressScanState.SingleDeviceAssumed) {
										fFoundOne = true;
										nAddress = n;
										break;
									}
								}

								if (fFoundOne == false) {
									break;
								}

								// After this call the address is either Validated or Free, never
								// Assumed again, so the search moves on.
								WelroNiaDeviceType eDeviceType = LM2000_ValidateLegacyDevice (nAddress, cPort);

								if (eAddressScanState[nAddress] == WelroNiaAddressScanState.SingleDeviceValidated) {
									cRemoteDevice = new WelroNiaDevice (null, eDeviceType, cPort, nAddress, 1);
									cSampler = new WelroNiaSampler (this);
									// The serial number and address read waits 4 local message
									// times to send and 12 to receive.
									cSampler.ReadSerialNrAndRS485Address (WelroNiaSampler.aDevices (cRemoteDevice), 4 * cPort.OneMessageLocalTime (), 4 * 3 * cPort.OneMessageLocalTime ());

									if (cRemoteDevice.cSensorsEntry.IsValid () == true) {
										// The remote's parent is the anchor's made-up serial,
										// which ties it to this bus master.
										cRemoteDevice.cSensorsEntry.cParentNr = cAnchorDevice.cSensorsEntry.cSerialNr;
										aPortDevices.Add (cRemoteDevice);

										// Two-axis Zeromatic devices get a Y split, and a Cube
										// gets Y and Z splits. Each split shares the remote's
										// sensors entry, is set to the anchor as its parent, and
										// is listed right after the remote.
										switch (cRemoteDevice.cSensorsEntry.eType) {
											case WelroNiaDeviceType.Zeromatic21_AxisX:
												cSplitDevice = new WelroNiaDevice (cPort, cRemoteDevice.cSensorsEntry, WelroNiaDeviceType.Zeromatic21_AxisY);
												cSplitDevice.cSensorsEntry.cParentNr = cAnchorDevice.cSensorsEntry.cSerialNr;
												aPortDevices.Add (cSplitDevice);
												break;
											case WelroNiaDeviceType.Zeromatic22_AxisX:
												cSplitDevice = new WelroNiaDevice (cPort, cRemoteDevice.cSensorsEntry, WelroNiaDeviceType.Zeromatic22_AxisY);
												cSplitDevice.cSensorsEntry.cParentNr = cAnchorDevice.cSensorsEntry.cSerialNr;
												aPortDevices.Add (cSplitDevice);
												break;
											case WelroNiaDeviceType.Cube_AxisX:
												cSplitDevice = new WelroNiaDevice (cPort, cRemoteDevice.cSensorsEntry, WelroNiaDeviceType.Cube_AxisY);
												cSplitDevice.cSensorsEntry.cParentNr = cAnchorDevice.cSensorsEntry.cSerialNr;
												aPortDevices.Add (cSplitDevice);
												cSplitDevice = new WelroNiaDevice (cPort, cRemoteDevice.cSensorsEntry, WelroNiaDeviceType.Cube_AxisZ);
												cSplitDevice.cSensorsEntry.cParentNr = cAnchorDevice.cSensorsEntry.cSerialNr;
												aPortDevices.Add (cSplitDevice);
												break;
											default:
												break;
										}
									} else {
										eAddressScanState[nAddress] = WelroNiaAddressScanState.SingleDeviceValidated;
									}
								}
							}
						}
					}
				} else if (cAnchorDevice.cSensorsEntry.eType == WelroNiaDeviceType.MiniTCFunk) {
					// A MiniTCFunk anchor is handled the same way, but only MinilevelNT remotes
					// are looked for and no split devices are made.
					cAnchorDevice.cSensorsEntry.cSerialNr = WelroNiaSensorsEntry.DeviceTypeAndEnumeratorToSerialNr (cAnchorDevice.cSensorsEntry.eType, _NextEnumerator (cPort));
					cAnchorDevice.cSensorsEntry.cRelaisNr = null;
					cAnchorDevice.cSensorsEntry.cParentNr = null;

					aPortDevices.Add (cAnchorDevice);
					// The anchor is listed first, then the port switches to MiniTCFunk framing for
					// all remote probes that follow.
					cPort.AssignMsgType (WelroNiaMsgType.MiniTCFunk);

					for (int n = 1; n < 255; n++) {
						eAddressScanState[n] = WelroNiaAddressScanState.Free;
					}

					// Each address from 1 to 8 gets up to 3 reads that accept only MinilevelNT.
					for (int n = 1; n <= 8; n++) {
						if (eAddressScanState[n] == WelroNiaAddressScanState.Free) {
							MiniTCFunk_CheckMinilevelNT (n, cPort);
						}
					}

					// Same Assumed and Validated cycle as the legacy branch. A remote whose serial
					// read is invalid keeps its Validated address and is not listed.
					for (;;) {
						Boolean fDone = true;

						for (int n = 1; n <= 8; n++) {
							if (eAddressScanState[n] == WelroNiaAddressScanState.SingleDeviceAssumed) {
								fDone = false;
								break;
							}
						}

						if (fDone == true) {
							break;
						}

						for (;;) {
							Boolean fFoundOne = false;
							Int32 nAddress = 0;

							for (int n = 1; n <= 8; n++) {
								if (eAddressScanState[n] == WelroNiaAddressScanState.SingleDeviceAssumed) {
									fFoundOne = true;
									nAddress = n;
									break;
								}
							}

							if (fFoundOne == false) {
								break;
							}

							WelroNiaDeviceType eDeviceType = MiniTCFunk_ValidateMinilevelNT (nAddress, cPort);

							if (eAddressScanState[nAddress] == WelroNiaAddressScanState.SingleDeviceValidated) {
								cRemoteDevice = new WelroNiaDevice (null, eDeviceType, cPort, nAddress, 1);
								cSampler = new WelroNiaSampler (this);
								// Same serial read waits as for legacy devices: 4 and 12 local
								// message times.
								cSampler.ReadSerialNrAndRS485Address (WelroNiaSampler.aDevices (cRemoteDevice), 4 * cPort.OneMessageLocalTime (), 4 * 3 * cPort.OneMessageLocalTime ());

								if (cRemoteDevice.cSensorsEntry.IsValid () == true) {
									cRemoteDevice.cSensorsEntry.cParentNr = cAnchorDevice.cSensorsEntry.cSerialNr;
									aPortDevices.Add (cRemoteDevice);
								} else {
									eAddressScanState[nAddress] = WelroNiaAddressScanState.SingleDeviceValidated;
								}
							}
						}
					}
				}
			}

			return aPortDevices;
		}

		/// <summary>
		/// Presence test for a MinilevelNT at one address: up to 3 reads of the device code. Only
		/// MinilevelNT marks the address SingleDeviceAssumed; any other answer or silence leaves it
		/// Free.
		/// </summary>
		private Boolean MiniTCFunk_CheckMinilevelNT (Int32 nRS485Address, WelroNiaPort cPort) {
			WelroNiaSampler cSampler;
			WelroNiaDevice cSenseDevice;

			for (int n = 0; n < 3; n++) {
				cSampler = new WelroNiaSampler (this);
				cSenseDevice = new WelroNiaDevice (null, WelroNiaDeviceType.None, cPort, nRS485Address, 1);
				cSampler.ReadDeviceCode (WelroNiaSampler.aDevices (cSenseDevice), cPort.OneMessageLocalTime (), cPort.OneMessageLocalTime ());

				switch (cSenseDevice.cSensorsEntry.eType) {
					case WelroNiaDeviceType.MinilevelNT:
						eAddressScanState[nRS485Address] = WelroNiaAddressScanState.SingleDeviceAssumed;
						return true;
					default:
						break;
				}
			}

			eAddressScanState[nRS485Address] = WelroNiaAddressScanState.Free;
			return false;
		}

		/// <summary>
		/// Confirms an Assumed MinilevelNT with up to 3 more reads. It sets SingleDeviceValidated
		/// and returns the type, or frees the address and returns None.
		/// </summary>
		private WelroNiaDeviceType MiniTCFunk_ValidateMinilevelNT (Int32 nRS485Address, WelroNiaPort cPort) {
			WelroNiaSampler cSampler;
			WelroNiaDevice cSenseDevice;

			cSenseDevice = null;

			for (int n = 0; n < 3; n++) {
				cSampler = new WelroNiaSampler (this);
				cSenseDevice = new WelroNiaDevice (null, WelroNiaDeviceType.None, cPort, nRS485Address, 1);
				cSampler.ReadDeviceCode (WelroNiaSampler.aDevices (cSenseDevice), cPort.OneMessageLocalTime (), cPort.OneMessageLocalTime ());

				switch (cSenseDevice.cSensorsEntry.eType) {
					case WelroNiaDeviceType.MinilevelNT:
						eAddressScanState[nRS485Address] = WelroNiaAddressScanState.SingleDeviceValidated;
						return cSenseDevice.cSensorsEntry.eType;
					default:
						break;
				}
			}

			eAddressScanState[nRS485Address] = WelroNiaAddressScanState.Free;
			return WelroNiaDeviceType.None;
		}

		/// <summary>
		/// MiniTCFunk counterpart of the Levelmeter2000 scan. It probes address 0 for up to the
		/// same window, then resolves addresses 1 to 8 with the same Assumed and Validated
		/// cycle. An anchor of any other type yields an empty list.
		/// </summary>
		private List<WelroNiaDevice> _ScanDevicesAtPort_MiniTCFunk (WelroNiaPort cPort, WelroNiaMsgType eMsgType, WelroNiaDevice cAnchorDevice, Boolean fDisableAddressResolution, Int64 nListTag) {
			List<WelroNiaDevice> aPortDevices;
			WelroNiaDevice cRemoteDevice;
			WelroNiaDeviceType eDeviceType;
			WelroNiaSampler cSampler;
			Int64 nInitialTime;

			aPortDevices = new List<WelroNiaDevice> ();

			if (cPort.IsOpen () == false) {
				return aPortDevices;
			}

			// When the caller supplies an anchor, no message type is set here, so the port keeps
			// the framing the caller gave it.
			if (cAnchorDevice == null) {
				nInitialTime = WelroNiaTimer.DateTimeNow ();

				for (;;) {
					if (WelroNiaTimer.DelayExpiredSince (60000000L, nInitialTime) == true) {
						break;
					}

					// Only the MiniTCFunk framing at address 0 is tried on each pass. There is no
					// Light probe at address 255, unlike the Levelmeter2000 scan.
					cPort.AssignMsgType (WelroNiaMsgType.MiniTCFunk);
					cAnchorDevice = new WelroNiaDevice (null, WelroNiaDeviceType.None, cPort, 0, 1);
					cSampler = new WelroNiaSampler (this);
					cSampler.ReadDeviceCode (WelroNiaSampler.aDevices (cAnchorDevice), cPort.OneMessageRoundtripTime (), cPort.OneMessageRoundtripTime ());

					if (cAnchorDevice.cSensorsEntry.eType != WelroNiaDeviceType.None) {
						break;
					}
				}
			}

			if (cAnchorDevice != null) {
				// Any anchor type other than MiniTCFunk, or a window that ran out, leaves the list
				// empty.
				if (cAnchorDevice.cSensorsEntry.eType == WelroNiaDeviceType.MiniTCFunk) {
					cAnchorDevice.cSensorsEntry.cSerialNr = WelroNiaSensorsEntry.DeviceTypeAndEnumeratorToSerialNr (cAnchorDevice.cSensorsEntry.eType, _NextEnumerator (cPort));
					cAnchorDevice.cSensorsEntry.cRelaisNr = null;
					cAnchorDevice.cSensorsEntry.cParentNr = null;
					aPortDevices.Add (cAnchorDevice);

					// Addresses 1 to 254 are cleared so that only this scan's checks decide which
					// of 1 to 8 are Assumed.
					for (int n = 1; n < 255; n++) {
						eAddressScanState[n] = WelroNiaAddressScanState.Free;
					}

					for (int n = 1; n <= 8; n++) {
						if (eAddressScanState[n] == WelroNiaAddressScanState.Free) {
							MiniTCFunk_CheckMinilevelNT (n, cPort);
						}
					}

					for (;;) {
						Boolean fDone = true;

						for (int n = 1; n <= 8; n++) {
							if (eAddressScanState[n] == WelroNiaAddressScanState.SingleDeviceAssumed) {
								fDone = false;
								break;
							}
						}

						if (fDone == true) {
							break;
						}

						for (;;) {
							Boolean fFoundOne = false;
							Int32 nAddress = 0;

							for (int n = 1; n <= 8; n++) {
								if (eAddressScanState[n] == WelroNiaAddressScanState.SingleDeviceAssumed) {
									fFoundOne = true;
									nAddress = n;
									break;
								}
							}

							if (fFoundOne == false) {
								break;
							}

							// The state written by the Validate call, not the returned type,
							// decides whether a serial read follows.
							eDeviceType = MiniTCFunk_ValidateMinilevelNT (nAddress, cPort);

							if (eAddressScanState[nAddress] == WelroNiaAddressScanState.SingleDeviceValidated) {
								cRemoteDevice = new WelroNiaDevice (null, eDeviceType, cPort, nAddress, 1);
								cSampler = new WelroNiaSampler (this);
								cSampler.ReadSerialNrAndRS485Address (WelroNiaSampler.aDevices (cRemoteDevice), 4 * cPort.OneMessageLocalTime (), 4 * 3 * cPort.OneMessageLocalTime ());

								if (cRemoteDevice.cSensorsEntry.IsValid () == true) {
									cRemoteDevice.cSensorsEntry.cParentNr = cAnchorDevice.cSensorsEntry.cSerialNr;
									aPortDevices.Add (cRemoteDevice);
								} else {
									eAddressScanState[nAddress] = WelroNiaAddressScanState.SingleDeviceValidated;
								}
							}
						}
					}
				}
			}

			return aPortDevices;
		}

		/// <summary>
		/// Registers one LevelMeterLight or BlueMeterLight device and its two split devices, or
		/// returns an empty list. A device passed by the caller is reused. Otherwise address 255 is
		/// probed with the given message type, waiting 20 local message times.
		/// </summary>
		private List<WelroNiaDevice> _ScanDevicesAtPort_LevelmeterBluemeterLight (WelroNiaPort cPort, WelroNiaMsgType eMsgType, WelroNiaDevice cLightDevice, Int64 nListTag) {
			List<WelroNiaDevice> aPortDevices;
			WelroNiaDevice cSenseDevice;
			WelroNiaDevice cSplitDevice;
			WelroNiaSampler cSampler;

			aPortDevices = new List<WelroNiaDevice> ();

			if (cPort.IsOpen () == false) {
				return aPortDevices;
			}

			// Reusing the caller's device avoids a second probe and keeps the type that was
			// already read.
			if (cLightDevice != null) {
				cSenseDevice = cLightDevice;
			} else {
				cPort.AssignMsgType (eMsgType);
				cSenseDevice = new WelroNiaDevice (null, WelroNiaDeviceType.None, cPort, 255, 1);
				cSampler = new WelroNiaSampler (this);
				cSampler.ReadDeviceCode (WelroNiaSampler.aDevices (cSenseDevice), 20 * cPort.OneMessageLocalTime (), 20 * cPort.OneMessageLocalTime ());
			}

			// Only the base types are accepted here. A device that reports a Single or
			// Differential type directly, or any other type, gives an empty list.
			if (cSenseDevice.cSensorsEntry.eType == WelroNiaDeviceType.LevelMeterLight) {
				cSenseDevice.cSensorsEntry.cSerialNr = WelroNiaSensorsEntry.DeviceTypeAndEnumeratorToSerialNr (cSenseDevice.cSensorsEntry.eType, _NextEnumerator (cPort));
				cSenseDevice.cSensorsEntry.cRelaisNr = null;
				cSenseDevice.cSensorsEntry.cParentNr = null;

				if (cSenseDevice.cSensorsEntry.IsValid () == true) {
					aPortDevices.Add (cSenseDevice);

					switch (cSenseDevice.cSensorsEntry.eType) {
						case WelroNiaDeviceType.LevelMeterLight:
							// The measuring mode decides which split comes right after the base
							// device. In A-minus-B mode the Differential split is listed first;
							// otherwise the Single split is.
							if (cSenseDevice.cSensorsEntry.eMessMode == WelroNiaMessMode.LevelmeterLight_AminusB) {
								cSplitDevice = new WelroNiaDevice (cPort, cSenseDevice.cSensorsEntry, WelroNiaDeviceType.LevelMeterLight_Differential);
								aPortDevices.Add (cSplitDevice);
								cSplitDevice = new WelroNiaDevice (cPort, cSenseDevice.cSensorsEntry, WelroNiaDeviceType.LevelMeterLight_Single);
								aPortDevices.Add (cSplitDevice);
							} else {
								cSplitDevice = new WelroNiaDevice (cPort, cSenseDevice.cSensorsEntry, WelroNiaDeviceType.LevelMeterLight_Single);
								aPortDevices.Add (cSplitDevice);
								cSplitDevice = new WelroNiaDevice (cPort, cSenseDevice.cSensorsEntry, WelroNiaDeviceType.LevelMeterLight_Differential);
								aPortDevices.Add (cSplitDevice);
							}
							break;
						default:
							break;
					}
				}
			} else if (cSenseDevice.cSensorsEntry.eType == WelroNiaDeviceType.BlueMeterLight) {
				// BlueMeterLight follows the same pattern, with its own A-minus-B mode and split
				// types.
				cSenseDevice.cSensorsEntry.cSerialNr = WelroNiaSensorsEntry.DeviceTypeAndEnumeratorToSerialNr (cSenseDevice.cSensorsEntry.eType, _NextEnumerator (cPort));
				cSenseDevice.cSensorsEntry.cRelaisNr = null;
				cSenseDevice.cSensorsEntry.cParentNr = null;

				if (cSenseDevice.cSensorsEntry.IsValid () == true) {
					aPortDevices.Add (cSenseDevice);

					switch (cSenseDevice.cSensorsEntry.eType) {
						case WelroNiaDeviceType.BlueMeterLight:
							if (cSenseDevice.cSensorsEntry.eMessMode == WelroNiaMessMode.BluemeterLight_AminusB) {
								cSplitDevice = new WelroNiaDevice (cPort, cSenseDevice.cSensorsEntry, WelroNiaDeviceType.BlueMeterLight_Differential);
								aPortDevices.Add (cSplitDevice);
								cSplitDevice = new WelroNiaDevice (cPort, cSenseDevice.cSensorsEntry, WelroNiaDeviceType.BlueMeterLight_Single);
								aPortDevices.Add (cSplitDevice);
							} else {
								cSplitDevice = new WelroNiaDevice (cPort, cSenseDevice.cSensorsEntry, WelroNiaDeviceType.BlueMeterLight_Single);
								aPortDevices.Add (cSplitDevice);
								cSplitDevice = new WelroNiaDevice (cPort, cSenseDevice.cSensorsEntry, WelroNiaDeviceType.BlueMeterLight_Differential);
								aPortDevices.Add (cSplitDevice);
							}
							break;
						default:
							break;
					}
				}
			}

			return aPortDevices;
		}

		/// <summary>
		/// Clino2000 counterpart of the Light scan. It reuses the passed device or probes address
		/// 255 with a 20 local message time wait, then registers a valid Clino2000 and its Single
		/// and Differential splits. The result has three entries or none.
		/// </summary>
		private List<WelroNiaDevice> _ScanDevicesAtPort_Clino2000 (WelroNiaPort cPort, WelroNiaMsgType eMsgType, WelroNiaDevice cLightDevice, Int64 nListTag) {
			List<WelroNiaDevice> aPortDevices;
			WelroNiaDevice cSenseDevice;
			WelroNiaDevice cSplitDevice;
			WelroNiaSampler cSampler;

			aPortDevices = new List<WelroNiaDevice> ();

			if (cPort.IsOpen () == false) {
				return aPortDevices;
			}

			if (cLightDevice != null) {
				cSenseDevice = cLightDevice;
			} else {
				cPort.AssignMsgType (eMsgType);
				cSenseDevice = new WelroNiaDevice (null, WelroNiaDeviceType.None, cPort, 255, 1);
				cSampler = new WelroNiaSampler (this);
				cSampler.ReadDeviceCode (WelroNiaSampler.aDevices (cSenseDevice), 20 * cPort.OneMessageLocalTime (), 20 * cPort.OneMessageLocalTime ());
			}

			// The serial is made from the type and the port index, like the other bus-master
			// devices, before IsValid is checked.
			if (cSenseDevice.cSensorsEntry.eType == WelroNiaDeviceType.Clino2000) {
				cSenseDevice.cSensorsEntry.cSerialNr = WelroNiaSensorsEntry.DeviceTypeAndEnumeratorToSerialNr (cSenseDevice.cSensorsEntry.eType, _NextEnumerator (cPort));
				cSenseDevice.cSensorsEntry.cRelaisNr = null;
				cSenseDevice.cSensorsEntry.cParentNr = null;

				if (cSenseDevice.cSensorsEntry.IsValid () == true) {
					aPortDevices.Add (cSenseDevice);

					switch (cSenseDevice.cSensorsEntry.eType) {
						case WelroNiaDeviceType.Clino2000:
							// As with the Light devices, A-minus-B mode puts the Differential
							// split first.
							if (cSenseDevice.cSensorsEntry.eMessMode == WelroNiaMessMode.Clino2000_AminusB) {
								cSplitDevice = new WelroNiaDevice (cPort, cSenseDevice.cSensorsEntry, WelroNiaDeviceType.Clino2000_Differential);
								aPortDevices.Add (cSplitDevice);
								cSplitDevice = new WelroNiaDevice (cPort, cSenseDevice.cSensorsEntry, WelroNiaDeviceType.Clino2000_Single);
								aPortDevices.Add (cSplitDevice);
							} else {
								cSplitDevice = new WelroNiaDevice (cPort, cSenseDevice.cSensorsEntry, WelroNiaDeviceType.Clino2000_Single);
								aPortDevices.Add (cSplitDevice);
								cSplitDevice = new WelroNiaDevice (cPort, cSenseDevice.cSensorsEntry, WelroNiaDeviceType.Clino2000_Differential);
								aPortDevices.Add (cSplitDevice);
							}
							break;
						default:
							break;
					}
				}
			}

			return aPortDevices;
		}

		/// <summary>
		/// Presence test with up to 2 reads that also detects a collision. MoreThanOne marks the
		/// address MultipleDevicesAssumed, or SingleDeviceAssumed when address resolution is
		/// disabled. The ten legacy types mark it SingleDeviceAssumed. Both cases return true;
		/// silence or any other type frees the address and returns false.
		/// </summary>
		private Boolean LEGACY_CheckLegacyDevice (Int32 nRS485Address, Boolean fDisableAddressResolution, WelroNiaPort cPort) {
			WelroNiaSampler cSampler;
			WelroNiaDevice cSenseDevice;

			for (int n = 0; n < 2; n++) {
				cSampler = new WelroNiaSampler (this);
				cSenseDevice = new WelroNiaDevice (null, WelroNiaDeviceType.None, cPort, nRS485Address, 1);
				cSampler.ReadDeviceCode (WelroNiaSampler.aDevices (cSenseDevice), cPort.OneMessageLocalTime (), cPort.OneMessageLocalTime ());

				switch (cSenseDevice.cSensorsEntry.eType) {
					case WelroNiaDeviceType.ZeroPlus:
					case WelroNiaDeviceType.Cube_AxisX:
					case WelroNiaDeviceType.MinilevelNT:
					case WelroNiaDeviceType.Cube_AxisY:
					case WelroNiaDeviceType.Zeromatic21_AxisX:
					case WelroNiaDeviceType.Cube_AxisZ:
					case WelroNiaDeviceType.Zeromatic21_AxisY:
					case WelroNiaDeviceType.Zeromatic22_AxisX:
					case WelroNiaDeviceType.Zeromatic22_AxisY:
					case WelroNiaDeviceType.ClinoPlus:
						eAddressScanState[nRS485Address] = WelroNiaAddressScanState.SingleDeviceAssumed;
						return true;
					// With resolution disabled, several devices sharing the address are handled as
					// if they were one.
					case WelroNiaDeviceType.MoreThanOne:
						if (fDisableAddressResolution == true) {
							eAddressScanState[nRS485Address] = WelroNiaAddressScanState.SingleDeviceAssumed;
						} else {
							eAddressScanState[nRS485Address] = WelroNiaAddressScanState.MultipleDevicesAssumed;
						}
						return true;
					default:
						break;
				}
			}

			eAddressScanState[nRS485Address] = WelroNiaAddressScanState.Free;
			return false;
		}
	}
}
