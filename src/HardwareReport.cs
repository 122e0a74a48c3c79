/*
 * Defines the data records for a hardware inventory: a report holding machine identity fields, a
 * device list and warnings, where each device carries driver metadata and a problem code from
 * which a display status is derived. DriverUpdate is a plain, non-serialized record whose text
 * form is its title.
 */
using System;
using System.ServiceProcess;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO.Compression;
using Microsoft.Win32;

namespace FenvaVio {
  [DataContract] public class Device {
    [DataMember] public string Name, Category, Manufacturer, InstanceId;
    [DataMember] public string[] HardwareIds, CompatibleIds;
    [DataMember] public string Version, DriverDate, Provider, Inf;
    [DataMember] public int ProblemCode;
    /// <summary>
    /// Checks run in a fixed order: code 28 wins, then 22, then any other nonzero code (10 gives
    /// "Device error (10)"), and only code 0 falls through to the Version test. Status is not a
    /// DataMember, so it is recomputed rather than serialized.
    /// </summary>
    public string Status { get { if (ProblemCode==28) return "Missing driver"; if (ProblemCode==22) return "Disabled"; if (ProblemCode!=0) return "Device error ("+ProblemCode+")"; return string.IsNullOrEmpty(Version)?"No driver metadata":"Installed · update check needed"; } }
  }
  [DataContract] public class HardwareReport {
    [DataMember] public int Schema=1;
    [DataMember] public string CreatedUtc, BootId, Windows, Architecture, BoardManufacturer, BoardProduct, SystemManufacturer, SystemModel, SystemProductName, Cpu, BoardRevision, BiosVersion, BiosDate, BiosManufacturer;
    /// <summary>
    /// Initializers run only on construction, and DataContract deserialization skips them, so a
    /// payload lacking Devices or Warnings leaves that list null.
    /// </summary>
    [DataMember] public List<Device> Devices=new List<Device>();
    [DataMember] public List<string> Warnings=new List<string>();
  }
  /// <summary>
  /// ToString returns Title, so an update with no title renders as null.
  /// </summary>
  public class DriverUpdate { public string Id,Title,HardwareId,Version,Eula,DriverClass; public int Revision; public bool Downloaded,MayPrompt; public override string ToString(){ return Title; } }
}
