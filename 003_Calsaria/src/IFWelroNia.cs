/*
 * Declares the public contract for driving the sensors: choosing serial ports, finding, selecting
 * and connecting devices on them, starting and stopping timed sampling, and reading or writing
 * angles, temperatures, zero offsets and temperature coefficients. Per-value results come back as
 * lists of WelroNiaValue, and several calls return a bool. Two internal delegate types for message
 * handling sit beside the interface.
 */
using System;
using System.Collections.Generic;

namespace Calsaria
{
  public interface IFWelroNia{
    void                     SetTrace(bool fOn);
    List<string>             ListPorts();
    bool                     SelectPorts(List<string> aPortNames);
    List<string>             ConnectedPorts();
    WelroNiaDeviceInfo          GetDeviceInfo(string sDeviceName);
    /// <summary>
    /// Full form of the device search. Besides the names, level and format, it takes an address
    /// range, a switch for the common-address check, extra roundtrip time and a switch for address
    /// resolution. The overload below omits all of these.
    /// </summary>
    List<string>             ListDevices(List<string> aInterfaceDeviceNames,bool fListAllDevices,int nSearchLevel,int nSearchMinAddress,int nSearchMaxAddress,bool fSkipCommonAddressCheck,long nExtraRoundtripTimespan,bool fDisableAddressResolution,bool fExtendedFormat);
    List<string>             ListDevices(List<string> aInterfaceDeviceNames,bool fListAllDevices,int nSearchLevel,bool fExtendedFormat);
    bool                     SelectDevices(List<string> aDeviceNames);
    List<string>             ConnectDevices();
    bool                     DisconnectDevices();
    bool                     StartSampling(List<string> aValueNames,long nSamplingTimeSpan,long nMemoryTimeSpan);
    bool                     StopSampling();
    /// <summary>
    /// Each sampled read exists twice: this form picks a device by index, and the forms near the
    /// end of the interface pick devices by name. Both take two datetimes and a time span.
    /// </summary>
    List<WelroNiaValue>         ReadSampledDisplayAngle(int nDeviceIndex,long nDateTime1,long nDateTime2,long nTimeSpan);
    List<WelroNiaValue>         ReadSampledTemperature(int nDeviceIndex,long nDateTime1,long nDateTime2,long nTimeSpan);
    bool                     ReadKeyStatus(int nUserState);
    List<WelroNiaValue>         ReadAbsZeroAngle(int nDeviceIndex);
    bool                     WriteAbsZeroAngle(List<WelroNiaValue> aAbsZeroAngles);
    List<WelroNiaValue>         ReadRelZeroAngle(int nDeviceIndex);
    bool                     WriteRelZeroAngle(List<WelroNiaValue> aRelZeroAngles);
    List<WelroNiaValue>         ReadRawAngle(int nDeviceIndex);
    List<WelroNiaValue>         ReadTemperature(int nDeviceIndex);
    /// <summary>
    /// Returns a bool and takes a ValueCompleted callback, declared with the other types, whose
    /// only parameter is one WelroNiaValue.
    /// </summary>
    bool                     ReadSamplingTemperatureAsync(int nDeviceIndex,ValueCompleted cCompleted);
    List<WelroNiaValue>         ReadTemperatureCoefficient(int nDeviceIndex);
    bool                     WriteTemperatureCoefficient(List<WelroNiaValue> aTemperatureCoefficients);
    bool                     TerminateAllChildThreads();
    List<WelroNiaValue>         ReadSampledDisplayAngle( List<string> aDeviceNames,long nDateTime1,long nDateTime2,long nTimeSpan);
    List<WelroNiaValue>         ReadSampledTemperature(  List<string> aDeviceNames,long nDateTime1,long nDateTime2,long nTimeSpan);
    List<WelroNiaValue>         ReadAbsZeroAngle( List<string> aDeviceNames );
    List<WelroNiaValue>         ReadRelZeroAngle( List<string> aDeviceNames );
  }

  /// <summary>
  /// Both delegates are internal, so only code in this assembly can supply or invoke them;
  /// ProcessChar_ takes a message and one byte and returns a bool.
  /// </summary>
  internal delegate void     EnqueueMessages_();
  internal delegate bool     ProcessChar_( WelroNiaMsg cMsg, Byte cChar );
}
