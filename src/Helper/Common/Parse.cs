using NLog;
using System;
using System.Collections.Generic;

namespace BelteVik.Helper.Common {
  public class Parse {
    private static readonly char[] SEPARATORS = { ' ', ',', ';' };

    /// <summary>
    /// Parse the user input, a list of numbers, into an array.
    /// </summary>
    /// <param name="userInput">the list of space/semicolon/comma-separated numbers</param>
    /// <param name="byteArr">the output byte array</param>
    /// <param name="errMsg">the error message</param>
    /// <returns>True if there's an error</returns>
    public static bool ToByteArr(string userInput, out byte[] byteArr, out string errMsg) {
      bool hasError = false;
      errMsg = null;
      if (String.IsNullOrEmpty(userInput)) {
        // Empty or null input yields a single zero element rather than an empty array, and is not
        // reported as an error.
        byteArr = new byte[] { 0 };
      } else {
        // Runs of separators collapse, so "1,,2" and "1 , 2" both give two items. An input made
        // only of separators gives an empty array with no error.
        string[] items = userInput.Split(SEPARATORS, StringSplitOptions.RemoveEmptyEntries);
        byteArr = new byte[items.Length];
        for (int i = 0; i < items.Length; i++) {
          // A failed item is left as 0 in the array and parsing carries on. Only the last failing
          // item's message survives in errMsg. Values outside 0..255, such as "256", fail.
          if (!Byte.TryParse(items[i], out byteArr[i])) {
            errMsg = string.Format(
              "Error converting item {0} '{1}' in input string '{2}' to a byte",
              i + 1, items[i], userInput);
            hasError = true;
          }
        }
      }
      return hasError;
    }

    /// <summary>
    /// Parse the user input, a list of numbers, into a list of bytes.
    /// </summary>
    /// <param name="userInput">the list of space/semicolon/comma-separated numbers</param>
    /// <param name="byteList">the output byte List</param>
    /// <param name="errMsg">the error message</param>
    /// <returns>True if there's an error</returns>
    public static bool ToByteList(string userInput, out List<byte> byteList,
      out string errMsg) {
      byte[] byteArr;
      // Inherits ToByteArr's rules: empty input gives a one-element list holding 0.
      bool hasError = ToByteArr(userInput, out byteArr, out errMsg);
      byteList = new List<byte>(byteArr);
      return hasError;
    }

    /// <summary>
    /// Parse the user input, a list of numbers, into an array.
    /// </summary>
    /// <param name="userInput">the list of space/semicolon/comma-separated numbers</param>
    /// <param name="dblArr">the output double array</param>
    /// <param name="errMsg">the error message</param>
    /// <returns>True if there's an error</returns>
    public static bool ToDblArr(string userInput, out double[] dblArr, out string errMsg) {
      bool hasError = false;
      errMsg = null;
      if (String.IsNullOrEmpty(userInput)) {
        // Same rule as ToByteArr: empty input gives a single 0.0 and no error.
        dblArr = new double[] { 0 };
      } else {
        string[] items = userInput.Split(SEPARATORS, StringSplitOptions.RemoveEmptyEntries);
        dblArr = new double[items.Length];
        for (int i = 0; i < items.Length; i++) {
          // Parsing uses the current culture, so in cultures whose decimal mark is a comma, "1,5"
          // is split into two items before parsing ever sees it.
          if (!Double.TryParse(items[i], out dblArr[i])) {
            errMsg = string.Format(
              "Error converting item {0} '{1}' in input string '{2}' to a double",
              i + 1, items[i], userInput);
            hasError = true;
          }
        }
      }
      return hasError;
    }

    /// <summary>
    /// Parse the user input, a list of numbers, into a list of doubles.
    /// </summary>
    /// <param name="userInput">the list of space/semicolon/comma-separated numbers</param>
    /// <param name="dblList">the output double List</param>
    /// <param name="errMsg">the error message</param>
    /// <returns>True if there's an error</returns>
    public static bool ToDblList(string userInput, out List<double> dblList,
      out string errMsg) {
      double[] dblArr;
      // Inherits ToDblArr's rules: empty input gives a one-element list holding 0.0.
      bool hasError = ToDblArr(userInput, out dblArr, out errMsg);
      dblList = new List<double>(dblArr);
      return hasError;
    }
  }
}
