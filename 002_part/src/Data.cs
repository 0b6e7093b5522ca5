using System;
using System.Globalization;
using System.Xml.Serialization;

namespace graphml;

/// <summary>Class that contains data of nodes and edges.</summary>
[System.Serializable]
public class Data
{
    /// <summary>Copy constructor that creates a deep copy of <paramref name="other"/>.</summary>
    /// <param name="other">Data object to copy.</param>
    public Data(Data other)
    {
        // Both members are strings, so copying the references already gives an independent copy.
        Key = other.Key;
        Value = other.Value;
    }

    /// <summary>Constructs data with key and string value.</summary>
    /// <param name="key">Key for the data.</param>
    /// <param name="value">Value of the data.</param>
    public Data(string key, string value)
    {
        // No check is made that key matches any key definition or that value fits its attr.type.
        Key = key;
        Value = value;
    }

    /// <summary>Constructs empty <see cref="Data"/>.</summary>
    public Data() : this(string.Empty, string.Empty)
    {
    }

    /// <summary>Constructs <see cref="Data"/> with key and value of type <see cref="double"/>.</summary>
    /// <param name="key">Key of the data.</param>
    /// <param name="value">Value of the data.</param>
    public Data(string key, double value) : this(key, value.ToString(CultureInfo.InvariantCulture))
    {
    }

    /// <summary>Constructs <see cref="Data"/> with key and value of type <see cref="int"/>.</summary>
    /// <param name="key">Key of the data.</param>
    /// <param name="value">Value of the data.</param>
    public Data(string key, int value) : this(key, value.ToString(CultureInfo.InvariantCulture))
    {
    }

    /// <summary>Constructs <see cref="Data"/> with key and value of type <see cref="long"/>.</summary>
    /// <param name="key">Key of the data.</param>
    /// <param name="value">Value of the data.</param>
    public Data(string key, long value) : this(key, value.ToString(CultureInfo.InvariantCulture))
    {
    }

    /// <summary>Constructs <see cref="Data"/> with key and value of type <see cref="float"/>.</summary>
    /// <param name="key">Key of the data.</param>
    /// <param name="value">Value of the data.</param>
    public Data(string key, float value) : this(key, value.ToString(CultureInfo.InvariantCulture))
    {
    }

    /// <summary>Constructs <see cref="Data"/> with key and value of type <see cref="bool"/>.</summary>
    /// <param name="key">Key of the data.</param>
    /// <param name="value">Value of the data.</param>
    public Data(string key, bool value) : this(key, value.ToString(CultureInfo.InvariantCulture))
    {
    }

    /// <summary>Gets or sets the key for this data object.</summary>
    [XmlAttribute("key")]
    public string Key { get; set; }

    /// <summary>Gets or sets the value for this data.</summary>
    [XmlText]
    public string Value { get; set; }

    /// <summary>Gets the value as <see cref="string"/>.</summary>
    /// <returns>The string value of this data object.</returns>
    public string GetString()
    {
        return Value;
    }

    /// <summary>Tries to parse the value as <see cref="double"/>.</summary>
    /// <exception cref="InvalidCastException">Thrown if the value could not be parsed as <see cref="double"/>.</exception>
    /// <returns>The <see cref="double"/> representation of the value string.</returns>
    public double GetDouble()
    {
        // The invariant culture makes "1.5" parse the same under every thread culture.
        // NumberStyles.Float accepts a sign, surrounding whitespace and an exponent, so "1e3"
        // gives 1000, but it does not accept thousands separators.
        if (!double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var num))
        {
            // A null or empty Value also fails TryParse and ends up here.
            throw new InvalidCastException();
        }

        return num;
    }

    /// <summary>Tries to parse the value as <see cref="int"/>.</summary>
    /// <exception cref="InvalidCastException">Thrown if the value could not be parsed as <see cref="int"/>.</exception>
    /// <returns>The <see cref="int"/> representation of the value string.</returns>
    public int GetInt()
    {
        // NumberStyles.Integer has no decimal point or exponent, so "1.0" and "1e3" fail. So does
        // anything outside the int range, such as "2147483648".
        if (!int.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var num))
        {
            throw new InvalidCastException();
        }

        return num;
    }

    /// <summary>Tries to parse the value as <see cref="long"/>.</summary>
    /// <exception cref="InvalidCastException">Thrown if the value could not be parsed as <see cref="long"/>.</exception>
    /// <returns>The <see cref="long"/> representation of the value string.</returns>
    public long GetLong()
    {
        // The same rules as GetInt apply, but over the long range, so "2147483648" parses here.
        if (!long.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var num))
        {
            throw new InvalidCastException();
        }

        return num;
    }

    /// <summary>Tries to parse the value as <see cref="float"/></summary>
    /// <exception cref="InvalidCastException">Thrown if the value could not be parsed as <see cref="float"/>.</exception>
    /// <returns>The <see cref="float"/> representation of the value string.</returns>
    public float GetFloat()
    {
        // The value is rounded to the nearest float, so "0.1" comes back as about 0.100000001 once
        // it is widened to double.
        if (!float.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var num))
        {
            throw new InvalidCastException();
        }

        return num;
    }

    /// <summary>Tries to parse the value as <see cref="bool"/></summary>
    /// <exception cref="InvalidCastException">Thrown if the value could not be parsed as <see cref="bool"/>.</exception>
    /// <returns>The <see cref="bool"/> representation of the value string.</returns>
    public bool GetBool()
    {
        // bool.TryParse accepts "true" and "false" in any letter case with surrounding whitespace.
        // "1", "0" and "yes" all fail.
        if (!bool.TryParse(Value, out var value))
        {
            throw new InvalidCastException();
        }

        return value;
    }

    /// <summary>Sets the value of this data as <see cref="string"/>.</summary>
    /// <param name="value">Value to set.</param>
    public void SetValue(string value)
    {
        Value = value;
    }

    /// <summary>Sets the value of this data as <see cref="double"/>.</summary>
    /// <param name="value">Value to set.</param>
    public void SetValue(double value)
    {
        // The invariant culture always writes "." as the decimal separator, which GetDouble reads
        // back.
        Value = value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Sets the value of this data as <see cref="int"/>.</summary>
    /// <param name="value">Value to set.</param>
    public void SetValue(int value)
    {
        Value = value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Sets the value of this data as <see cref="long"/>.</summary>
    /// <param name="value">Value to set.</param>
    public void SetValue(long value)
    {
        Value = value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Sets the value of this data as <see cref="float"/>.</summary>
    /// <param name="value">Value to set.</param>
    public void SetValue(float value)
    {
        Value = value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Sets the value of this data as <see cref="bool"/>.</summary>
    /// <param name="value">Value to set.</param>
    public void SetValue(bool value)
    {
        // This writes "True" or "False" with a capital letter. GetBool accepts both, because its
        // parse ignores case.
        Value = value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Creates a string representation of this data.</summary>
    /// <returns>String representation of this data.</returns>
    public override string ToString()
    {
        return $"Data({Key} = {Value})";
    }
}
