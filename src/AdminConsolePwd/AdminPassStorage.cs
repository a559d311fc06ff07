/*
 * Reads and writes one password entry in a text file whose whole content is the prefix adminpass:
 * followed by the value from CryptoServices.GetCipherPassword. StorePassword converts the password
 * and then writes it, while GetPassword reads it back and converts it with GetClearPassword.
 * GetPassword yields null when the file is missing or lacks the prefix, and I/O failures are
 * logged and rethrown.
 */
using System;
using System.IO;

using Codice.LogWrapper;
using Codice.Utils;

namespace AdminConsolePwd
{
  internal static class AdminPassStorage
  {
    internal static string GetPassword(string filePath)
    {
      string encryptedPassword = ReadPassword(filePath);
      if (encryptedPassword == null)
        return null;

      return CryptoServices.GetClearPassword(encryptedPassword);
    }

    internal static void StorePassword(string password, string filePath)
    {
      string encryptedPassword = CryptoServices.GetCipherPassword(password);
      WritePassword(encryptedPassword, filePath);
    }

    static string ReadPassword(string filePath)
    {
      if (!File.Exists(filePath))
        return null;

      string content;

      try
      {
        using (StreamReader file = File.OpenText(filePath))
          content = file.ReadToEnd();

        // Everything after the prefix, including any trailing newline, is returned unchanged; a
        // file with other content falls through to null.
        if (content.StartsWith(ADMIN_PASS_KEY))
          return content.Substring(ADMIN_PASS_KEY.Length);
      }
      catch (Exception ex)
      {
        mLog.ErrorFormat("Unable to read the password: {0}", ex.Message);
        mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
        throw;
      }

      return null;
    }

    static void WritePassword(string encryptedPassword, string filePath)
    {
      try
      {
        // CreateText replaces any existing content, so the file holds only this one entry.
        using (StreamWriter file = File.CreateText(filePath))
          file.Write(ADMIN_PASS_KEY + encryptedPassword);
      }
      catch (Exception ex)
      {
        mLog.ErrorFormat("Unable to write the password: {0}", ex.Message);
        mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
        throw;
      }
    }

    static string ADMIN_PASS_KEY = "adminpass:";

    static readonly ILog mLog = LogManager.GetLogger("AdminPassStorage");
  }
}
