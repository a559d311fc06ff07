/*
 * Gives the application's base directory as AppContext reports it.
 */
using System;

namespace Codice.Utils {

  public static class ApplicationLocation {
    public static string GetAppPath() {
      return AppContext.BaseDirectory;
    }
  }
}
