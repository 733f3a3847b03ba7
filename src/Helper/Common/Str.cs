using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;

namespace BelteVik.Helper.Common {
  /// <summary>
  /// Format a string with various args
  /// </summary>
  public static class Str {
    /// <summary>
    /// A safe version of string.Format() that traps/displays exceptions.
    /// </summary>
    /// <param name="format">format string</param>
    /// <param name="args">args</param>
    /// <returns>formatted string</returns>
    public static string Format(System.IFormatProvider provider, string format,
                                params object[] args) {
      string retVal;
      try {
        // Only FormatException is translated; other exceptions from string.Format propagate
        // unchanged.
        retVal = string.Format(provider, format, args);
      } catch (System.FormatException) {
        if (!String.IsNullOrEmpty(format)) {
          throw new Exception("Form Exception");
        } else {
          throw new Exception("Error in formatting string");
        }
      }
      return retVal;
    }

    /// <summary>
    /// A safe version of string.Format() that traps/displays exceptions.
    /// </summary>
    /// <param name="format">format string</param>
    /// <param name="args">args</param>
    /// <returns>formatted string</returns>
    public static string Format(string format, params object[] args) {
      return SafeFmt(format, args);
    }

    /// <summary>
    /// Never throws FormatException; a bad format string or null args returns a fixed error text
    /// instead of a formatted string.
    /// </summary>
    public static string SafeFmt(string format, params object[] args) {
      string retVal;
      try {
        // Thrown here so a null args array takes the same fallback path as a bad format string.
        if (args == null)
          throw new FormatException("args is null.");
        retVal = string.Format(format, args);
      } catch (System.FormatException) {
        if (!String.IsNullOrEmpty(format)) {
          retVal = "Error in formatting string";
        } else {
          retVal = "Error in formatting string";
        }
      }
      return retVal;
    }

    /// <summary>
    /// If the given object isn't an IEnumerable then object.ToString() is
    /// returned. If it _is_ an IEnumerable, then each of its members is
    /// converted to strings and concatenated, separated by a space.
    /// </summary>
    /// <param name="list">this object will be treated as an IEnumerable if possbile</param>
    /// <returns></returns>
    public static string FromList(object list) {
      if (list == null)
        return "";
      // Strings are IEnumerable, so this branch is reached for them and they must be returned
      // whole rather than split into characters.
      IEnumerable enumerable = list as IEnumerable;
      if (enumerable == null) {
        return list.ToString();
      } else {
        if (list is string) {
          return list as string;
        } else {
          // The cast to IEnumerable selects the other overload, so this is not a recursive call
          // into itself.
          return FromList(enumerable);
        }
      }
    }

    /// <summary>
    /// Forms a space-delimited string from a list of objects.
    /// </summary>
    /// <param name="list"></param>
    /// <returns></returns>
    public static string FromList(IEnumerable list) {
      if (list == null)
        return "";
      if (list as string != null)
        return list as string;

      StringBuilder sb = new StringBuilder();
      foreach (object item in list) {
        if (item != null) {
          // Null items are skipped entirely, so they leave no gap and no extra space in the
          // output.
          sb.AppendFormat(" {0}", item.ToString());
        }
      }
      // Every item is prefixed with a space, so only the leading one is removed.
      return sb.ToString().TrimStart(' ');
    }

    /// <summary>
    /// If the given object is an IEnumerable of integral values, then the values returned
    /// are simplified into ranges.
    /// </summary>
    /// <remarks>
    /// If a null or non-integral item is found, then the default implementation is used.
    /// </remarks>
    /// <param name="list">the list object</param>
    /// <returns>a concise list</returns>
    public static string ConciseList(IEnumerable list) {
      if (list == null)
        return "";
      if (list as string != null)
        return list as string;

      StringBuilder sb = new StringBuilder();
      int itemCount = 0;
      // Sentinels for the "no item yet" state. For an empty list, both stay equal, so no range
      // suffix is added and the result is "".
      long firstItemInRange = Int64.MaxValue;
      long lastValue = Int64.MaxValue;
      foreach (object item in list) {
        // A single null or non-integral item makes the whole list fall back to the plain
        // space-separated form, even after some ranges were already built.
        if (item == null || (!INTEGRAL_TYPECODES.Contains(Type.GetTypeCode(item.GetType()))))
          return FromList(list);
        // A UInt64 above Int64.MaxValue makes Convert.ToInt64 throw OverflowException.
        Int64 curVal = Convert.ToInt64(item);
        if (++itemCount == 1) {
          sb.Append(curVal);
          firstItemInRange = curVal;
        } else if (curVal != (lastValue + 1)) {
          if (lastValue != firstItemInRange) {
            sb.AppendFormat("-{0}", lastValue);
          }
          sb.AppendFormat(",{0}", curVal);
          firstItemInRange = curVal;
        }
        lastValue = curVal;
      }
      // Closes the final run, which the loop only closes when a later gap is found.
      if (lastValue != firstItemInRange) {
        sb.AppendFormat("-{0}", lastValue);
      }
      return sb.ToString();
    }

    private static readonly List<TypeCode> INTEGRAL_TYPECODES = new List<TypeCode>() {
      TypeCode.SByte, TypeCode.Byte, TypeCode.Int16, TypeCode.UInt16, TypeCode.Int32,
      TypeCode.UInt32, TypeCode.Int64, TypeCode.UInt64
    };

    /// <summary>
    ///  Capitalizes the first letter in a string
    /// </summary>
    /// <param name="source">inputted string</param>
    /// <returns>string with first letter capitalized</returns>
    public static string ToUpperFirstLetter(this string source) {
      if (String.IsNullOrEmpty(source))
        return String.Empty;
      char[] letters = source.ToCharArray();
      // Uses char.ToUpper with the current culture.
      letters[0] = char.ToUpper(letters[0]);
      return new string(letters);
    }

    /// <summary>
    /// Convert a string in the format <key>:<value> to a dictionary array<key/value>
    /// </summary>
    /// <param name="configVal">colon separated config input as string array</param>
    /// <returns></returns>
    public static Dictionary<string, string> GetKVPFromSD(
      System.Collections.Specialized.StringCollection configVal) {

      Dictionary<string, string> dict = new Dictionary<string, string>();
      foreach (string s in configVal) {
        // A value that contains a colon splits into more than two parts and is rejected, so values
        // such as times or URLs cannot be stored.
        string[] splitString = s.Split(':');
        if (splitString.Length == 2) {
          string key = splitString[0];
          string value = splitString[1];
          // Keys are upper-cased before Add, so "a:1" and "A:2" collide and Add throws
          // ArgumentException on the duplicate.
          dict.Add(key.ToUpper(), value);
        } else {
          throw new Exception("Invalid StringDictionary value");
        }
      }
      return dict;
    }

    /// <summary>
    /// Convert string to StringCollection
    /// </summary>
    /// <param name="input">as a string</param>
    /// <returns>StringCollection</returns>
    public static System.Collections.Specialized.StringCollection
      StringToStringCollection(string input, char delimiter) {

      StringCollection retVal = new StringCollection();
      // Empty pieces are kept, so a trailing delimiter adds an empty entry after trimming.
      string[] values = input.Split(delimiter);
      foreach (string val in values) {
        retVal.Add(val.Trim());
      }
      return retVal;
    }
  }
}
