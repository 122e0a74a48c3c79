using System.Runtime.Serialization;

namespace FenvaVio
{
    /// <summary>
    /// One reviewed WinGet package of the Apps page. The catalog compares entries by reference.
    /// </summary>
    public class OptionalApp
    {
        public readonly string Name, Id, Url;
        public OptionalApp(string name, string id, string url) { Name = name; Id = id; Url = url; }
    }

    /// <summary>
    /// One source of winget's "source export" JSON; the fields carry its key names.
    /// </summary>
    [DataContract]
    public class WingetSource
    {
        [DataMember] public string Name, Arg, Type;
    }
}
