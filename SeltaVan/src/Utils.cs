/*
 * Stateless static helpers for the user interface and for network code. They map the VPN service
 * status to an on-demand code and to user-facing text, and format durations and byte counts for
 * display. They also send PATCH requests, replace the first regex match, join text in chunks or
 * pages, read a domain's NetBIOS name from Active Directory and look up enum descriptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SeltaVan
{
  public class GUIUtil
  {
    /// <summary>
    /// Returns the on demand status as follows:
    /// 0 = offdemand
    /// 1 = ondemand
    /// 99 = unknown state
    /// </summary>
    /// <param name="status"> The VPN service status</param>
    /// <returns> Int</returns>
    public static int GetOnDemandStatus(AvVpnServiceStatus status)
    {
      // Any other state, such as connecting or reconnecting, falls through to 99.
      switch (status)
      {
        case AvVpnServiceStatus.CONNECTED:
          return 1;
        case AvVpnServiceStatus.DISCONNECTED:
        case AvVpnServiceStatus.FAILED:
          return 0;
      }
      return 99;
    }

    public static string GetPlainTextTime(long timeInSeconds)
    {
      var ts = TimeSpan.FromSeconds(timeInSeconds);
      var sb = new StringBuilder();

      // Whole days are counted as hours.
      if (ts.TotalHours >= 1)
      {
        // For example, 5400 seconds gives TotalHours 1.5, which uses the singular form with 1, and
        // then 30 minutes. Seconds are dropped, so anything under 60 seconds returns an empty
        // string.
        sb.Append(string.Format(ts.TotalHours >= 2 ? Strings.hours : Strings.hour, (int)ts.TotalHours));
        sb.Append(" ");
      }
      // Minutes is the 0-59 part left over after whole hours.
      if (ts.Minutes > 0)
      {
        sb.Append(string.Format(ts.Minutes > 1 ? Strings.minutes : Strings.minute, ts.Minutes));
        sb.Append(" ");
      }

      return sb.ToString().Trim();
    }

    public static string GetFormattedBytes(long val)
    {
      double result = val;
      string unit = null;

      // The decimal digit count picks the unit, with 1000-based steps. 1234567 has 7 digits and
      // gives 1.23 MB, 5000 gives 5 KB, and 999 gives 999 followed by the bytes text.
      var bytes = val.ToString();
      if (bytes.Length > 6)
      {
        result = val / Math.Pow(10, 6);
        unit = " MB";
      }
      else if (bytes.Length > 3)
      {
        result = val / Math.Pow(10, 3);
        unit = " KB";
      }
      else
        return bytes + " " + Strings.bytes;

      // Rounds to two decimal places through the multiply, round and divide by 100. The number is
      // formatted with the current culture.
      return ((Math.Round((result * 100)) / 100) + unit);
    }

  }

  public static class HttpClientExtensions
  {
    /// <summary>
    /// Send a PATCH request as an asynchronous operation.
    /// </summary>
    public static async System.Threading.Tasks.Task<HttpResponseMessage> PatchAsync(this HttpClient client, string requestUri, HttpContent content)
    {

      var request = new HttpRequestMessage(new HttpMethod("PATCH"), requestUri)
      {
        Content = content
      };

      // A request that times out or is cancelled answers 408, so the calling method sees it failed.
      var response = new HttpResponseMessage(System.Net.HttpStatusCode.RequestTimeout);
      try
      {
        // Only cancellation and timeout are caught; any other exception from SendAsync reaches the
        // caller.
        response = await client.SendAsync(request);
      }
      catch (System.Threading.Tasks.TaskCanceledException)
      {
        // ignore; handle in calling method.
      }
      return response;
    }
  }

  public static class StringExtensions
  {
    /// <summary>
    /// Replaces the first occurrences of the search string in the given string with the
    /// replacement string.
    /// </summary>
    public static string ReplaceFirst(this string text, string search, string replace)
    {
      try
      {
        // The search is a regex pattern, not literal text. Any exception, including from an
        // invalid pattern, returns the input unchanged.
        var rgx = new Regex(search);
        return rgx.Replace(text, replace, 1);
      }
      catch (Exception)
      {
        return text;
      }
    }

    /// <summary>
    /// Wrap text content by whitespace.
    /// </summary>
    public static string Wrap(this string text, int maxLength)
    {
      // Cuts the trimmed text into chunks of exactly maxLength characters, trimming each
      // remainder, and joins them with single spaces, without looking for word boundaries. For
      // example, "abcdef" with maxLength 4 gives "abcd ef".
      if (text.Length <= maxLength)
        return text;

      var rest = text.Trim();
      var lines = new List<string>();
      do
      {
        var line = rest.Length <= maxLength ? rest : rest.Substring(0, maxLength);
        lines.Add(line);
        rest = rest.Substring(line.Length).Trim();
      } while (rest.Length > 0);

      return string.Join(" ", lines.ToArray());
    }

    /// <summary>
    /// Groups the delimited parts of the text into pages and joins them by whitespace.
    /// </summary>
    public static string PrettyWrap(this string text, int maxLength)
    {
      if (text.Length <= maxLength)
        return text;

      // Text that starts with a bracket is split on colons; all other text is split on periods.
      var delimiter = text.StartsWith("[") ? ':' : '.';

      var lines = text.Split(delimiter);
      var buf = new StringBuilder();
      var pages = new List<string>();
      foreach (var line in lines)
      {
        // A part starts a new page once adding it would reach maxLength, but the first part always
        // goes in, however long it is. For example, "a.bb.ccc" with maxLength 5 gives "a.bb. ccc",
        // and earlier pages keep their trailing delimiter.
        if (buf.Length > 0 && buf.Length + line.Length >= maxLength)
        {
          pages.Add(buf.ToString());
          buf.Clear();
        }

        buf.Append(line).Append(delimiter);
      }

      if (buf.Length > 0)
      {
        // Removes the delimiter that was appended after the last part.
        buf.Length--;
        pages.Add(buf.ToString());
      }

      return string.Join(" ", pages.ToArray());
    }

  }

  public static class DomainExtensions
  {
    /// <summary>
    /// Returns the netbios name of the domain.
    /// </summary>
    public static string GetNetbiosName(this Domain domain)
    {
      // Reads the configuration naming context from RootDSE, then searches its Partitions
      // container for the crossRef entry whose ncName is this domain's distinguished name.
      using var rootDse = new DirectoryEntry("LDAP://RootDSE");
      using var configNc = new DirectoryEntry("LDAP://cn=Partitions," + rootDse.Properties["configurationNamingContext"].Value);

      using var domainDn = domain.GetDirectoryEntry();
      using var search = new DirectorySearcher(configNc);
      search.Filter = "(&(objectCategory=crossRef)(ncName=" + domainDn.Path.Replace("LDAP://", string.Empty).Replace(domain.Name + "/", string.Empty) + "))";
      search.SearchScope = SearchScope.Subtree;
      search.PropertiesToLoad.Add("nETBIOSName");
      using var searchResultCollection = search.FindAll();

      // No matching crossRef entry means no NetBIOS name, so null is returned.
      if (searchResultCollection.Count == 0)
        return null;

      return searchResultCollection[0].Properties["nETBIOSName"][0].ToString();
    }
  }

  public static class EnumExtensions
    {
      /// <summary>
      /// Gets the description attribute of any Enum type.
      /// </summary>
      public static string GetDescription(this Enum enumValue)
      {
        var field = enumValue.GetType().GetField(enumValue.ToString());
        var attribute = Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) as DescriptionAttribute;
        // Falls back to the value's own name when it has no Description attribute.
        return attribute?.Description ?? enumValue.ToString();
      }
    }

  public static class AvVpnServiceStatusExtensions
  {
    /// <summary>
    /// The status as the user reads it.
    /// </summary>
    public static string ToFriendlyString(this AvVpnServiceStatus status)
    {
      switch (status)
      {
        case AvVpnServiceStatus.CONNECTING: return Strings.avStatusConnecting;
        case AvVpnServiceStatus.CONNECTED: return Strings.avStatusConnected;
        case AvVpnServiceStatus.DISCONNECTING: return Strings.avStatusDisconnecting;
        case AvVpnServiceStatus.DISCONNECTED: return Strings.avStatusDisconnected;
        case AvVpnServiceStatus.CONTACTING: return Strings.avStatusContacting;
        case AvVpnServiceStatus.NEGOTIATING: return Strings.avStatusNegotiating;
        case AvVpnServiceStatus.IDENTIFYING: return Strings.avStatusIdentifying;
        case AvVpnServiceStatus.RESUMING: return Strings.avStatusResuming;
        case AvVpnServiceStatus.DETECTING: return Strings.avStatusDetecting;
        case AvVpnServiceStatus.RECONNECTING: return Strings.avStatusReconnecting;
        case AvVpnServiceStatus.SUSPENDED: return Strings.avStatusSuspended;
        case AvVpnServiceStatus.UPDATING: return Strings.avStatusUpdating;
        case AvVpnServiceStatus.SYSTEM_SLEEP: return Strings.avStatusSystemSleep;
        case AvVpnServiceStatus.SECURE_NETWORK: return Strings.avStatusSecureNetwork;
        case AvVpnServiceStatus.INITIALIZING_EPC: return Strings.avStatusInitializingEpc;
        case AvVpnServiceStatus.INSTALLING_EPC: return Strings.avStatusInstallingEpc;
        case AvVpnServiceStatus.VERIFYING_EPC: return Strings.avStatusVerifyingEpc;
        case AvVpnServiceStatus.ENROLLING_DEVICE: return Strings.avStatusEnrollingDevice;
        case AvVpnServiceStatus.CONFIGURING_DEVICE_VPN: return Strings.avStatusConfiguringDeviceVpn;
        case AvVpnServiceStatus.QUERYING_DEVICE_VPN: return Strings.avStatusQueryingDeviceVpn;
        case AvVpnServiceStatus.LINKING_DEVICE_VPN: return Strings.avStatusLinkingDeviceVpn;
        case AvVpnServiceStatus.DISABLING_DEVICE_VPN: return Strings.avStatusDisablingDeviceVpn;
        // FAILED and any other value not listed map to the failed text.
        default: return Strings.avStatusFailed;
      }
    }
  }
}
