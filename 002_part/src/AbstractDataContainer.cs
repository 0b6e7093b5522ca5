using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace graphml;

/// <summary>Abstract class for data containers such as <see cref="Node"/>, <see cref="Edge"/> and <see cref="Graph"/>.</summary>
[System.Serializable]
public abstract class AbstractDataContainer : IdElement
{
    /// <summary>Data associated with this container.</summary>
    [XmlElement("data", Order = 1)]
    public List<Data> Data { get; }

    /// <summary>Constructs an empty data container.</summary>
    protected AbstractDataContainer()
    {
        Data = new List<Data>();
    }

    /// <summary>Copy constructor that creates a deep copy of <paramref name="other"/>.</summary>
    /// <param name="other">Data container to copy.</param>
    protected AbstractDataContainer(AbstractDataContainer other) : base(other.Id)
    {
        Data = new List<Data>();
        // Each entry is copied, so changing a value on the copy leaves the source container
        // unchanged.
        Data.AddRange(other.Data.Select(it => new Data(it)));
    }

    /// <summary>Gets a data object by its associated key.</summary>
    /// <param name="key">Key for data object to get.</param>
    /// <returns><see cref="Data"/> object with given key.</returns>
    public Data? Get(string key)
    {
        // SingleOrDefault returns null when no entry has the key. It throws
        // InvalidOperationException when two or more entries share the key, which can happen
        // because the Data list can be filled directly.
        return Data.SingleOrDefault(it => it.Key == key);
    }

    /// <summary>Overrides existing data with a <see cref="Data"/> object with given data's key or adds <paramref name="data"/> to the end if a data object with key <paramref name="data"/>'s key does not exist.</summary>
    /// <param name="data"><see cref="Data"/> object to set or add.</param>
    public void SetOrAddData(Data data)
    {
        // The lookup throws if the key already occurs more than once, as in Get.
        var existingData = Data.SingleOrDefault(it => it.Key == data.Key);
        if (existingData == null)
        {
            Data.Add(data);
            return;
        }

        // The old entry is removed and the new one is appended rather than put back in its place.
        // A replaced key therefore moves to the end, and so does its position in the serialized
        // output.
        Data.Remove(existingData);
        Data.Add(data);
    }

    /// <summary>Overrides existing data with a <see cref="Data"/> object with <paramref name="key"/> or adds a generated <see cref="Data"/> object to the end if a data object with <paramref name="key"/> does not exist.</summary>
    /// <param name="key">Key of <see cref="Data"/> object to set or add.</param>
    /// <param name="value">Value of <see cref="Data"/> object to set or add.</param>
    /// <returns>The generated <see cref="Data"/> object <paramref name="key"/> and <paramref name="value"/>.</returns>
    public Data SetOrAddData(string key, string value)
    {
        var data = new Data(key, value);
        SetOrAddData(data);
        return data;
    }
}
