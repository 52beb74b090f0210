/*
 * Evaluates literals against the local Windows machine and returns an Interrogation_Info whose
 * result says whether each condition holds. Each literal carries a key naming a LiteralType and a
 * values string split on commas or semicolons. The constructor builds a table from literal type to
 * handler, and Evaluate parses the key, dispatches through that table, and turns an unparsable key
 * or a thrown exception into a false result. Handlers inspect files, directories, the registry,
 * the OS version, running processes, domain membership, certificate stores and device identifiers.
 * The certificate and equipment-id handlers also fill the value list. EvaluateEnd uninitializes
 * the opMgr that serves several literal types.
 */
using Microsoft.Win32;
using SeltaVan.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace SeltaVan
{
    internal class Evaluator
    {
        private readonly Logger logger = Logger.Instance;
        private static readonly string TAG = "Evaluator";
        /// <summary>
        /// When false, EpcLogDebug drops every trace message, but errors and warnings still go to
        /// the logger directly.
        /// </summary>
        private readonly bool epcLogging;
        /// <summary>
        /// Maps each literal type to the handler that Evaluate calls. Each handler takes the
        /// literal and returns a new Interrogation_Info.
        /// </summary>
        private readonly Dictionary<LiteralType, Func<Interrogation_Literal, Interrogation_Info>> evalHandler;
        /// <summary>
        /// Created with the same logging flag in the constructor and shut down by EvaluateEnd. It
        /// serves every literal type routed to EvaluateOpswat.
        /// </summary>
        private readonly OpswatManager opMgr;

        public Evaluator(bool epcLogging)
        {
            this.epcLogging = epcLogging;
            evalHandler = new Dictionary<LiteralType, Func<Interrogation_Literal, Interrogation_Info>>();
            opMgr = new OpswatManager(epcLogging);

            // Types routed to NotSupported still dispatch normally, but they evaluate to false,
            // the same result an unparsable key gets.
            evalHandler[LiteralType.UNKNOWN] = NotSupported;
            evalHandler[LiteralType.FILE] = EvaluateFile;
            evalHandler[LiteralType.DIRECTORY] = EvaluateDirectory;
            evalHandler[LiteralType.REGISTRY] = EvaluateRegistry;
            evalHandler[LiteralType.OSVERSION] = EvaluateOSVersion;
            evalHandler[LiteralType.PROCESS] = EvaluateProcess;
            evalHandler[LiteralType.USERDOMAIN] = EvaluateUserDomain;
            evalHandler[LiteralType.MACHINEDOMAIN] = EvaluateMachineDomain;
            evalHandler[LiteralType.PFW] = NotSupported;
            evalHandler[LiteralType.AVIRUS] = NotSupported;
            evalHandler[LiteralType.CERTIFICATE] = EvaluateCertificate;
            evalHandler[LiteralType.EQUIPMENTID] = EvaluateEquipmentID;
            // Several literal types share EvaluateOpswat, which hands the whole literal to opMgr,
            // so opMgr is what tells these types apart.
            evalHandler[LiteralType.OPSWATAV] = EvaluateOpswat;
            evalHandler[LiteralType.OPSWATPFW] = EvaluateOpswat;
            evalHandler[LiteralType.OPSWATAS] = EvaluateOpswat;
            evalHandler[LiteralType.OPSWATANDROID] = NotSupported;
            evalHandler[LiteralType.OPSWATAM4] = EvaluateOpswat;
            evalHandler[LiteralType.OPSWATPFW4] = EvaluateOpswat;
            evalHandler[LiteralType.ALWAYSON] = NotSupported;
            evalHandler[LiteralType.INTUNE] = EvaluateIntune;
        }

        public void EvaluateBegin()
        {
            logger.LogDebug(TAG, "-------- Eval Begin --------");
        }

        /// <summary>
        /// Enum.TryParse ignores case, so "file" selects FILE. It also accepts numeric strings, so
        /// "999" parses to an undefined value, which IsDefined then rejects. An exception from a
        /// handler is logged and the literal falls through to NotSupported. This includes
        /// KeyNotFoundException, raised when a defined type has no table entry. The caller
        /// therefore gets a result object with result false instead of an exception.
        /// </summary>
        public Interrogation_Info Evaluate(Interrogation_Literal literal)
        {
            LiteralType literalType;
            if (Enum.TryParse(literal.key, true, out literalType) &&
                Enum.IsDefined(typeof(LiteralType), literalType))
            {
                try
                {
                    return evalHandler[literalType](literal);
                }
                catch (Exception e)
                {
                    logger.LogError(TAG, e);
                }
            }

            return NotSupported(literal);
        }

        public void EvaluateEnd()
        {
            logger.LogDebug(TAG, "-------- Eval End --------");
            // Ends the batch by calling UnInit on the opMgr created in the constructor.
            opMgr.UnInit();
        }

        /// <summary>
        /// Gate for per-literal trace output, so detailed tracing costs nothing unless epcLogging
        /// was set at construction.
        /// </summary>
        private void EpcLogDebug(string msg)
        {
            if (epcLogging)
            {
                logger.LogDebug(TAG, msg);
            }
        }

        #region Evaluators

        /// <summary>
        /// Shared false result for types without support, unparsable keys and failed evaluations.
        /// The value list is left unset.
        /// </summary>
        private Interrogation_Info NotSupported(Interrogation_Literal literal)
        {
            EpcLogDebug($"NotSupported {literal}");
            return new Interrogation_Info() { result = false };
        }

        /// <summary>
        /// Values are up to eight comma-separated fields: path, size operator, size, date operator,
        /// time, date, attribute and hash. Missing trailing fields become empty strings and switch
        /// their check off. The file-name part of the path is passed as a search pattern to
        /// EnumerateFiles. The result is true as soon as one matching file passes every non-empty
        /// check, run in the order size, date, attribute, hash. For example,
        /// "C:\Tools\*.exe,&gt;=,1024" is true if any .exe in that folder is at least 1024 bytes.
        /// </summary>
        private Interrogation_Info EvaluateFile(Interrogation_Literal literal)
        {
            EpcLogDebug($"EvaluateFile {literal}");
            {
                // Splits on every comma and keeps empty entries, so positions stay fixed. For
                // example, "a.txt,,,<" leaves both size fields empty and puts "<" in the
                // date-operator slot.
                string[] param = literal.values.Split(new string[] { "," }, StringSplitOptions.None);
                int paramLen = param.Length;
                string filePath = paramLen > 0 ? param[0] : "";
                string fileSizeOpt = paramLen > 1 ? param[1] : "";
                string fileSize = paramLen > 2 ? param[2] : "";
                string dateOpt = paramLen > 3 ? param[3] : "";
                string time = paramLen > 4 ? param[4] : "";
                string date = paramLen > 5 ? param[5] : "";
                string attrib = paramLen > 6 ? param[6] : "";
                string md5 = paramLen > 7 ? param[7] : "";

                // A comma inside the path arrives as _AV_COMMA_ so that it survives the split
                // above. It is restored only after splitting, and then %VAR% references are
                // expanded.
                filePath = Environment.ExpandEnvironmentVariables(ExpandComma(filePath));

                EpcLogDebug($"params count[{paramLen}] filePath[{filePath}] fileSizeOpt[{fileSizeOpt}] fileSize[{fileSize}] dateOpt[{dateOpt}] time[{time}] date[{date}] attrib[{attrib}] md5[{md5}]");

                bool found = false;

                // If the directory does not exist, the loop is skipped and the result is false.
                // Exceptions raised while resolving the path reach Evaluate, which reports false.
                DirectoryInfo dir = new DirectoryInfo(Path.GetDirectoryName(filePath));
                if (dir.Exists)
                {
                    foreach (FileInfo fileInfo in dir.EnumerateFiles(Path.GetFileName(filePath)))
                    {
                        // found is reassigned for every enumerated file, so a failed check on one
                        // file does not carry over to the next.
                        found = fileInfo.Exists;
                        if (found)
                        {
                            EpcLogDebug("found fPath[" + fileInfo.FullName + "]");

                            // check size
                            if (!string.IsNullOrWhiteSpace(fileSize))
                            {
                                // Convert.ToInt64 throws on a non-numeric size, which Evaluate
                                // turns into false. Any operator other than >, >=, < and <=,
                                // including an empty one, means equality, and != negates it. So
                                // ",!=,0" in the size slots matches any non-empty file.
                                long sizeVal = Convert.ToInt64(fileSize);
                                if (fileSizeOpt.Equals(">"))
                                {
                                    found = fileInfo.Length > sizeVal;
                                }
                                else if (fileSizeOpt.Equals(">="))
                                {
                                    found = fileInfo.Length >= sizeVal;
                                }
                                else if (fileSizeOpt.Equals("<"))
                                {
                                    found = fileInfo.Length < sizeVal;
                                }
                                else if (fileSizeOpt.Equals("<="))
                                {
                                    found = fileInfo.Length <= sizeVal;
                                }
                                else
                                {
                                    found = fileInfo.Length == sizeVal;
                                    if (fileSizeOpt.Equals("!="))
                                    {
                                        found = !found;
                                    }
                                }
                                EpcLogDebug($"Found[{found}] f[{fileInfo.FullName} - {sizeVal}]");
                            }

                            // check date
                            if (found)
                            {
                                // The date check runs when either the date or the time field is
                                // set. With only a time given, scanTime stays at
                                // DateTime.MinValue, so the file is compared against the earliest
                                // representable date.
                                if (!string.IsNullOrWhiteSpace(date) || !string.IsNullOrWhiteSpace(time))
                                {
                                    // current (now)
                                    DateTime now = DateTime.UtcNow;
                                    // A relative date inverts the operator below, so each file
                                    // starts again from the operator as given.
                                    dateOpt = paramLen > 3 ? param[3] : "";

                                    // scan date (using selected date and time)
                                    DateTime scanTime = DateTime.MinValue;

                                    // file time
                                    DateTime timeFile = fileInfo.LastWriteTimeUtc;

                                    // parse scan time
                                    DateTime dateTime;
                                    // "H:m:s" accepts one- or two-digit parts, such as "8:5:0".
                                    // NoCurrentDateDefault leaves the date part at 1/1/0001, so
                                    // only the time of day in dateTime is used. On success, the
                                    // file time is rebuilt without fractional seconds so that an
                                    // equality test can match a time given to the second.
                                    if (DateTime.TryParseExact(time, "H:m:s", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.NoCurrentDateDefault, out dateTime))
                                    {
                                        timeFile = new DateTime(timeFile.Year, timeFile.Month, timeFile.Day, timeFile.Hour, timeFile.Minute, timeFile.Second, timeFile.Kind);
                                    }
                                    else
                                    {
                                        // always use 12am
                                        timeFile = new DateTime(timeFile.Year, timeFile.Month, timeFile.Day, 0, 0, 0, timeFile.Kind);
                                        // With no valid time, the file time has been cut to
                                        // midnight and dateTime is zeroed here, so the offsets
                                        // below add nothing and the comparison works at day
                                        // granularity.
                                        dateTime = DateTime.MinValue;
                                    }

                                    if (!string.IsNullOrWhiteSpace(date))
                                    {
                                        // is our date < or > file date ?
                                        // get relative date first ?
                                        if (date.EndsWith("d"))
                                        {
                                            // relative days
                                            int daysAgo = Convert.ToInt32(date.Substring(0, date.Length - 1));
                                            // A date such as "7d" counts back from the current UTC
                                            // time. With time "2:0:0", scanTime is now minus 7
                                            // days minus 2 hours. Convert.ToInt32 throws if the
                                            // text before "d" is not a number.
                                            scanTime = now.AddDays((-1) * daysAgo);
                                            scanTime = scanTime.AddHours((-1) * dateTime.Hour);
                                            scanTime = scanTime.AddMinutes((-1) * dateTime.Minute);
                                            scanTime = scanTime.AddSeconds((-1) * dateTime.Second);

                                            EpcLogDebug($"relative daysAgo[{daysAgo}] ScanTime[{dateTime:HH:mm:ss}] now[{now}] rlNow[{scanTime}]");

                                            // switch our opt with inverse
                                            string inDateOpt = dateOpt;
                                            // The operator is flipped because a relative date is
                                            // read as the file's age. With "7d", ">" becomes
                                            // timeFile < scanTime, meaning the last write came
                                            // before the point 7 days back, so the file is more
                                            // than 7 days old. Equality and != are left unchanged.
                                            if (dateOpt.Equals(">"))
                                            {
                                                dateOpt = "<";
                                            }
                                            else if (dateOpt.Equals(">="))
                                            {
                                                dateOpt = "<=";
                                            }
                                            else if (dateOpt.Equals("<"))
                                            {
                                                dateOpt = ">";
                                            }
                                            else if (dateOpt.Equals("<="))
                                            {
                                                dateOpt = ">=";
                                            }
                                            EpcLogDebug("relative inDateOpt[" + inDateOpt + "] curDateOpt[" + dateOpt + "]");
                                        }
                                        else
                                        {
                                            // parse our date
                                            if (DateTime.TryParseExact(date, "M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime dt))
                                            {
                                                // Takes an absolute date in M/d/yyyy form, for
                                                // example "3/15/2020". AssumeUniversal reads it as
                                                // UTC midnight but returns local time. The time
                                                // offsets are then added, and ToUniversalTime
                                                // converts back, so with time "8:30:0" scanTime is
                                                // 8:30 UTC on that day. An unparsable date leaves
                                                // scanTime at DateTime.MinValue.
                                                scanTime = dt.AddHours(dateTime.Hour).AddMinutes(dateTime.Minute).AddSeconds(dateTime.Second).ToUniversalTime();
                                            }
                                        }
                                    }
                                    EpcLogDebug($"timeST[{scanTime}] timeFile[{timeFile}]");

                                    // Uses the same operator rules as the size check, applied to
                                    // the adjusted file time and scanTime.
                                    if (dateOpt.Equals(">"))
                                    {
                                        found = timeFile > scanTime;
                                    }
                                    else if (dateOpt.Equals(">="))
                                    {
                                        found = timeFile >= scanTime;
                                    }
                                    else if (dateOpt.Equals("<"))
                                    {
                                        found = timeFile < scanTime;
                                    }
                                    else if (dateOpt.Equals("<="))
                                    {
                                        found = timeFile <= scanTime;
                                    }
                                    else
                                    {
                                        found = timeFile == scanTime;
                                        if (dateOpt.Equals("!="))
                                        {
                                            found = !found;
                                        }
                                    }
                                    EpcLogDebug($"Found[{found}] f[{fileInfo.FullName}]");
                                }
                            }

                            // check attribute
                            if (found)
                            {
                                // Attribute checks are not implemented. Any non-blank attribute
                                // field makes the file fail and is logged as an error.
                                if (!string.IsNullOrWhiteSpace(attrib))
                                {
                                    found = false;
                                    logger.LogError(TAG, "Attrib[" + attrib + "] check not supported");
                                }
                            }

                            // check hashes
                            if (found && !string.IsNullOrWhiteSpace(md5))
                            {
                                found = false;
                                // The hash field is interpreted by its form. 32 characters are
                                // compared as hex MD5, 40 as hex SHA-1, and WINDOWS_CATALOG asks
                                // whether the file's hash is listed in a system catalog. Any other
                                // non-blank value leaves found false.
                                if (md5.Length == 32)
                                {
                                    using (var cryptoProvider = new System.Security.Cryptography.MD5CryptoServiceProvider())
                                    {
                                        using (var fileStream = File.OpenRead(fileInfo.FullName))
                                        {
                                            // BitConverter produces "A1-B2-..." in upper case, so
                                            // the dashes are removed and the given hex string is
                                            // compared ignoring case.
                                            string hash = BitConverter.ToString(cryptoProvider.ComputeHash(fileStream)).Replace("-", string.Empty);
                                            found = md5.Equals(hash, StringComparison.OrdinalIgnoreCase);
                                            EpcLogDebug($"fileMd5[{hash}] found[{found}]");
                                        }
                                    }
                                }
                                else if (md5.Length == 40)
                                {
                                    using (var cryptoProvider = new System.Security.Cryptography.SHA1CryptoServiceProvider())
                                    {
                                        using (var fileStream = File.OpenRead(fileInfo.FullName))
                                        {
                                            string hash = BitConverter.ToString(cryptoProvider.ComputeHash(fileStream)).Replace("-", string.Empty);
                                            found = md5.Equals(hash, StringComparison.OrdinalIgnoreCase);
                                            EpcLogDebug($"fileSha[{hash}] found[{found}]");
                                        }
                                    }
                                }
                                else if (md5.Equals("WINDOWS_CATALOG"))
                                {
                                    IntPtr phCatAdmin = IntPtr.Zero;
                                    // Acquires a catalog admin context and looks up the byte array
                                    // that FileUtils.CalcHashFromFile returns for the open file
                                    // handle. A non-zero catalog handle means the hash is listed.
                                    // A null or empty array leaves found false.
                                    if (NativeMethods.CryptCATAdminAcquireContext(out phCatAdmin, IntPtr.Zero, 0))
                                    {
                                        using (var fileStream = File.OpenRead(fileInfo.FullName))
                                        {
                                            byte[] sha1 = FileUtils.CalcHashFromFile(fileStream.SafeFileHandle.DangerousGetHandle());
                                            if (sha1 != null && sha1.Length > 0)
                                            {
                                                found = NativeMethods.CryptCATAdminEnumCatalogFromHash(phCatAdmin, sha1, (uint)sha1.Length, 0, IntPtr.Zero) != IntPtr.Zero;
                                                EpcLogDebug($"fileSha[{md5}] found[{found}]");
                                            }
                                        }

                                        // The context is released after the file stream is closed,
                                        // whether or not the lookup ran.
                                        NativeMethods.CryptCATAdminReleaseContext(phCatAdmin, 0);
                                    }
                                    else
                                    {
                                        // The Win32 error from the failed acquire is turned into
                                        // readable text for the log, and found stays false.
                                        int error = Marshal.GetLastWin32Error();
                                        logger.LogError(TAG, "Failed to acquire context; Reason <" + new System.ComponentModel.Win32Exception(error).Message + ">");
                                    }
                                }
                            }
                        }

                        EpcLogDebug($"File[{fileInfo.FullName} --> {found}]");
                        // Stops at the first file that passes every check. Otherwise the loop ends
                        // with found holding the last file's false outcome.
                        if (found)
                            break;
                    }
                }

                EpcLogDebug($"found[{found}]");
                return new Interrogation_Info() { result = found };
            }
        }

        /// <summary>
        /// The whole values string is one directory path, with _AV_COMMA_ and environment variables
        /// expanded. The result is Directory.Exists, which is also false for a file path or an
        /// inaccessible directory.
        /// </summary>
        private Interrogation_Info EvaluateDirectory(Interrogation_Literal literal)
        {
            EpcLogDebug($"EvaluateDirectory {literal}");
            {
                string dirPath = Environment.ExpandEnvironmentVariables(ExpandComma(literal.values));
                EpcLogDebug("dirPath[" + dirPath + "]");

                bool found = Directory.Exists(dirPath);

                EpcLogDebug($"found[{found}]");
                return new Interrogation_Info() { result = found };
            }
        }

        /// <summary>
        /// Values are key path, value name, data and operator, separated by commas. Only the key
        /// path has _AV_COMMA_ expanded. With just a key, the result is whether the key opens. With
        /// a name or data given, the result is whether some value under the key matches both.
        /// </summary>
        private Interrogation_Info EvaluateRegistry(Interrogation_Literal literal)
        {
            EpcLogDebug($"EvaluateRegistry {literal}");
            {
                string[] param = literal.values.Split(new string[] { "," }, StringSplitOptions.None);
                int paramLen = param.Length;
                string keyName = paramLen > 0 ? param[0] : "";
                string value = paramLen > 1 ? param[1] : "";
                string data = paramLen > 2 ? param[2] : "";
                string opt = paramLen > 3 ? param[3] : "";

                keyName = ExpandComma(keyName);

                EpcLogDebug($"params count[{paramLen}] keyName[{keyName}] value[{value}] data[{data}] opt[{opt}]");

                // A quoted empty string, "" or '', in either field is treated the same as an empty
                // field.
                if (value.Equals("\"\"") || value.Equals("''"))
                {
                    value = string.Empty;
                }

                if (data.Equals("\"\"") || data.Equals("''"))
                {
                    data = string.Empty;
                }

                RegistryKey baseKey = null;
                // Anything before "HKEY" is dropped, so "Computer\HKEY_LOCAL_MACHINE\Software"
                // becomes "HKEY_LOCAL_MACHINE\Software". The search is case-sensitive. Because idx
                // > 0 is required, a path that already starts with HKEY is left alone.
                int idx = keyName.IndexOf("HKEY");
                if (idx > 0)
                {
                    keyName = keyName.Substring(idx);
                }

                // The first segment selects the hive, ignoring case, and HKLM and HKCU are the
                // only short forms. A path without a backslash, or an unlisted hive such as HKU,
                // leaves baseKey null and the result false.
                idx = keyName.IndexOf("\\");
                if (idx > 0)
                {
                    string keyHead = keyName.Substring(0, idx);
                    keyName = keyName.Substring(idx + 1);
                    switch (keyHead.ToUpper())
                    {
                        case "HKEY_CLASSES_ROOT":
                            baseKey = Registry.ClassesRoot;
                            break;
                        case "HKEY_CURRENT_CONFIG":
                            baseKey = Registry.CurrentConfig;
                            break;
                        case "HKCU":
                        case "HKEY_CURRENT_USER":
                            baseKey = Registry.CurrentUser;
                            break;
                        case "HKLM":
                        case "HKEY_LOCAL_MACHINE":
                            baseKey = Registry.LocalMachine;
                            break;
                        case "HKEY_USERS":
                            baseKey = Registry.Users;
                            break;
                    }
                }

                bool found = false;
                if (baseKey != null)
                {
                    using RegistryKey key = baseKey.OpenSubKey(keyName);
                    if (key != null)
                    {
                        if (!string.IsNullOrWhiteSpace(value) || !string.IsNullOrWhiteSpace(data))
                        {
                            // Patterns for the name and the data are built once and reused for
                            // every value name under the key.
                            string regValue = Util.WildcardToRegex(value);
                            string regData = Util.WildcardToRegex(data);

                            // Value names are tried in the order the registry returns them. The
                            // first name that matches and whose data passes the comparison ends
                            // the search.
                            foreach (string name in key.GetValueNames())
                            {
                                if (System.Text.RegularExpressions.Regex.IsMatch(name, regValue, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                                {
                                    if (!string.IsNullOrWhiteSpace(data) || !string.IsNullOrWhiteSpace(opt))
                                    {
                                        // cmpRes starts at -1, so a value kind not handled below
                                        // behaves like data smaller than the target. In that case
                                        // "<", "<=" and "!=" succeed and every other operator
                                        // fails.
                                        long cmpRes = -1;
                                        RegistryValueKind kind = key.GetValueKind(name);
                                        switch (kind)
                                        {
                                            case RegistryValueKind.Binary:
                                                // Binary data is compared in BitConverter's dashed
                                                // hex form. The target must therefore look like
                                                // "01-0A-FF" (case ignored) or be a wildcard
                                                // pattern.
                                                string regDataValue = BitConverter.ToString((byte[])key.GetValue(name));
                                                cmpRes = CompareString(regDataValue, data, regData);
                                                break;
                                            case RegistryValueKind.DWord:
                                                int regIntDataValue = (int)key.GetValue(name);
                                                // A target starting with "0x" is read as hex, so
                                                // "0x10" is 16; anything else is read as decimal.
                                                // The difference is taken as long so that extremes
                                                // such as int.MinValue minus int.MaxValue cannot
                                                // overflow and keep their sign.
                                                int intData = data.StartsWith("0x") ? Convert.ToInt32(data, 16) : Convert.ToInt32(data);
                                                cmpRes = (long)regIntDataValue - intData;
                                                break;
                                            case RegistryValueKind.QWord:
                                                long regLongDataValue = (long)key.GetValue(name);
                                                long longData = data.StartsWith("0x") ? Convert.ToInt64(data, 16) : Convert.ToInt64(data);
                                                // Uses CompareTo rather than subtraction, because
                                                // the difference of two longs can overflow and flip
                                                // its sign.
                                                cmpRes = regLongDataValue.CompareTo(longData);
                                                break;
                                            case RegistryValueKind.String:
                                            case RegistryValueKind.ExpandString:
                                                string regStrDataValue = (string)key.GetValue(name);
                                                cmpRes = CompareString(regStrDataValue, data, regData);
                                                break;
                                            case RegistryValueKind.MultiString:
                                                // Compares each string in turn and stops at the
                                                // first equal one. Otherwise cmpRes holds the last
                                                // string's result, and an empty list keeps -1.
                                                foreach (string str in (string[])key.GetValue(name))
                                                {
                                                    cmpRes = CompareString(str, data, regData);
                                                    if (cmpRes == 0)
                                                        break;
                                                }
                                                break;
                                        }

                                        // An empty or unknown operator means equality, and !=
                                        // negates it. With a wildcard target, CompareString
                                        // returns only 0 or -1, so ">" never succeeds and "<"
                                        // succeeds exactly when the pattern does not match.
                                        if (opt.Equals(">"))
                                        {
                                            found = cmpRes > 0;
                                        }
                                        else if (opt.Equals(">="))
                                        {
                                            found = cmpRes >= 0;
                                        }
                                        else if (opt.Equals("<"))
                                        {
                                            found = cmpRes < 0;
                                        }
                                        else if (opt.Equals("<="))
                                        {
                                            found = cmpRes <= 0;
                                        }
                                        else
                                        {
                                            found = cmpRes == 0;
                                            if (opt.Equals("!="))
                                            {
                                                found = !found;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A matching name alone is enough when neither data nor an
                                        // operator is given.
                                        found = true;
                                    }
                                }

                                if (found)
                                    break;
                            }
                        }
                        else
                        {
                            // With no name and no data given, opening the key is the whole test.
                            found = true;
                        }

                        key.Close();
                    }

                    baseKey.Close();
                }

                EpcLogDebug($"found[{found}]");
                return new Interrogation_Info() { result = found };
            }
        }

        /// <summary>
        /// A literal comma inside a field of a comma-separated values string is written as
        /// _AV_COMMA_. This is applied only after the string has been split.
        /// </summary>
        private string ExpandComma(string name)
        {
            return name.Replace("_AV_COMMA_", ",");
        }

        /// <summary>
        /// Returns 0 for a match and a signed order otherwise. regex must be the pattern built from
        /// string2. A target containing * or ? is matched against that pattern ignoring case,
        /// giving only 0 or -1. Otherwise string.Compare ignores case, so "abc" against "ABD" is
        /// negative.
        /// </summary>
        private long CompareString(string string1, string string2, string regex)
        {
            if (string2.Contains("*") || string2.Contains("?"))
            {
                return System.Text.RegularExpressions.Regex.IsMatch(string1, regex, System.Text.RegularExpressions.RegexOptions.IgnoreCase) ? 0 : -1;
            }
            else
            {
                return string.Compare(string1, string2, true);
            }
        }

        /// <summary>
        /// Values are operator then version, for example "&gt;=,10.0.19041". The running version is
        /// compared only on as many parts as the target gives, so "==,10.0" matches any build with
        /// major 10 and minor 0.
        /// </summary>
        private Interrogation_Info EvaluateOSVersion(Interrogation_Literal literal)
        {
            EpcLogDebug($"EvaluateOSVersion {literal}");
            {
                Version osVer = Environment.OSVersion.Version;
                // The revision from Environment.OSVersion is replaced by the UBR registry value
                // when it is zero or out of range. A missing key or value gives revision 0.
                if (osVer.Revision <= 0 || osVer.Revision > 65535)
                {
                    using (RegistryKey currentVersion = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    {
                        int ubr = 0;
                        if (currentVersion != null)
                        {
                            if (currentVersion.GetValue("UBR") != null)
                            {
                                ubr = (int)currentVersion.GetValue("UBR");
                            }
                        }
                        osVer = new Version(osVer.Major, osVer.Minor, osVer.Build, ubr);
                    }
                }

                string[] param = literal.values.Split(new string[] { "," }, StringSplitOptions.None);
                int paramLen = param.Length;
                string versionOpt = paramLen > 0 ? param[0] : "";
                string version = paramLen > 1 ? param[1] : "";

                // A bare number such as "10" becomes 10.0. A dotted string goes to the Version
                // constructor, which throws for more than four parts or non-numeric parts, and
                // Evaluate then reports false.
                Version osVersion = version.Contains(".") ? new Version(version) : new Version(Convert.ToInt32(version), 0);
                // Version treats an absent part as -1, which sorts below any real part, so
                // 10.0.19045.0 would compare greater than 10.0. Trimming the running version to
                // the target's length avoids that. For example, the target "10.0.19041" compares
                // against 10.0.19045 instead of 10.0.19045.3803.
                if (osVersion.Build == -1)
                {
                    // Major.Minor
                    osVer = new Version(osVer.Major, osVer.Minor);
                }
                else if (osVersion.Revision == -1)
                {
                    // Major.Minor.Build
                    osVer = new Version(osVer.Major, osVer.Minor, osVer.Build);
                }

                EpcLogDebug($"osVer[{osVer}] version[{version}] versionOpt[{versionOpt}]");

                bool found = false;
                // Applies the same operator rules as the file checks, through System.Version
                // comparison.
                if (versionOpt.Equals(">"))
                {
                    found = osVer > osVersion;
                }
                else if (versionOpt.Equals(">="))
                {
                    found = osVer >= osVersion;
                }
                else if (versionOpt.Equals("<"))
                {
                    found = osVer < osVersion;
                }
                else if (versionOpt.Equals("<="))
                {
                    found = osVer <= osVersion;
                }
                else
                {
                    found = osVer == osVersion;
                    if (versionOpt.Equals("!="))
                    {
                        found = !found;
                    }
                }

                EpcLogDebug($"found[{found}]");
                return new Interrogation_Info() { result = found };
            }
        }

        /// <summary>
        /// The values string is a process path or name. GetProcessesByName expects a name without
        /// extension, so "C:\App\tool.exe" is looked up as "tool" first and then as "tool.exe".
        /// Only the file-name part is used, so a process with that name matches no matter which
        /// folder it runs from.
        /// </summary>
        private Interrogation_Info EvaluateProcess(Interrogation_Literal literal)
        {
            EpcLogDebug($"EvaluateProcess {literal}");
            {
                string processFull = Environment.ExpandEnvironmentVariables(ExpandComma(literal.values));
                EpcLogDebug("process[" + processFull + "]");

                bool found = System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processFull)).Length != 0;
                if (!found)
                {
                    found = System.Diagnostics.Process.GetProcessesByName(Path.GetFileName(processFull)).Length != 0;
                }


                EpcLogDebug($"found[{found}]");
                return new Interrogation_Info() { result = found };
            }
        }

        /// <summary>
        /// User-domain and machine-domain literals are evaluated the same way, through
        /// EvaluateMachineDomain.
        /// </summary>
        private Interrogation_Info EvaluateUserDomain(Interrogation_Literal literal)
        {
            EpcLogDebug($"EvaluateUserDomain {literal}");
            return EvaluateMachineDomain(literal);
        }

        /// <summary>
        /// Finds a domain name in up to three steps. It first asks DomainUtils.GetJoinedDomain,
        /// then the computer's Active Directory domain if that was blank. If either step throws, it
        /// falls back to the user's logon domain, unless that equals the machine name, as it does
        /// for a local account. The values string is a semicolon-separated list of wildcard
        /// patterns, and any match, ignoring case, makes the result true.
        /// </summary>
        private Interrogation_Info EvaluateMachineDomain(Interrogation_Literal literal)
        {
            EpcLogDebug($"EvaluateMachineDomain {literal}");
            {
                string joinedDomain = null;
                try
                {
                    joinedDomain = DomainUtils.GetJoinedDomain();
                    if (string.IsNullOrWhiteSpace(joinedDomain))
                    {
                        joinedDomain = System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain().GetNetbiosName();
                    }
                    EpcLogDebug("Machine domain: " + joinedDomain);
                }
                catch (Exception)
                {
                    logger.LogError(TAG, "The local computer is not part of domain, or the domain controller cannot be contacted.");

                    try
                    {
                        if (!Environment.UserDomainName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                        {
                            joinedDomain = Environment.UserDomainName;
                            EpcLogDebug("User domain: " + joinedDomain);
                        }
                    }
                    catch (Exception e)
                    {
                        logger.LogError(TAG, e.Message);
                    }
                }

                bool found = false;
                if (joinedDomain != null)
                {
                    // Empty entries are dropped and each entry is trimmed, so "corp;;lab;" tries
                    // "corp" and then "lab". If no domain name was found, the list is never
                    // consulted and the result is false.
                    string[] domParams = literal.values.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var dom in domParams)
                    {
                        found = System.Text.RegularExpressions.Regex.IsMatch(joinedDomain, Util.WildcardToRegex(dom.Trim()), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        if (found)
                            break;
                    }
                }

                EpcLogDebug($"found[{found}]");
                return new Interrogation_Info() { result = found };
            }
        }

        /// <summary>
        /// Values are four comma-separated fields: whether a private key is required, a flag that
        /// keeps the search in LocalMachine when true, the issuer as a base64 DER-encoded
        /// distinguished name, and a fourth field that is only logged. The first two fields go
        /// through bool.Parse, so anything other than true or false (any case) throws and ends in a
        /// false result.
        /// </summary>
        private Interrogation_Info EvaluateCertificate(Interrogation_Literal literal)
        {
            EpcLogDebug($"EvaluateCertificate {literal}");
            {
                string[] param = literal.values.Split(new string[] { "," }, StringSplitOptions.None);
                int paramLen = param.Length;
                string hasPvtKey = paramLen > 0 ? param[0] : "";
                string pvtExport = paramLen > 1 ? param[1] : "";
                string issuer = paramLen > 2 ? param[2] : "";
                string challenge = paramLen > 3 ? param[3] : "";

                EpcLogDebug($"params count[{paramLen}] hasPvtKey[{hasPvtKey}] pvtExport[{pvtExport}] issuer[{issuer}] challenge[{challenge}]");

                // Decode base64 encoded certificate issuer and locate client certificate
                X500DistinguishedName x500DistinguishedName = new X500DistinguishedName(Convert.FromBase64String(issuer));
                // LocalMachine is searched first. CurrentUser is searched only if nothing was
                // found there and the second field is false.
                var cert = FindCertificate(StoreLocation.LocalMachine, x500DistinguishedName, bool.Parse(hasPvtKey));
                if ((cert == null) && (!bool.Parse(pvtExport)))
                {
                    cert = FindCertificate(StoreLocation.CurrentUser, x500DistinguishedName, bool.Parse(hasPvtKey));
                }

                var found = (cert != null);
                // When a key is required, this repeats on the chosen certificate the private-key
                // test that FindCertificate applies while filtering.
                if (found && bool.Parse(hasPvtKey))
                {
                    found = cert.HasPrivateKey;
                }

                EpcLogDebug($"cert-i[{issuer}] found[{found}]");
                var interrogationInfo = new Interrogation_Info()
                {
                    result = found
                };
                if (found)
                {
                    // On success, value lists each chain element from the found certificate
                    // upward, as base64 of its DER bytes.
                    interrogationInfo.value = new List<string>();
                    var certChain = GetCertChain(cert);
                    foreach (var chainElement in certChain.ChainElements)
                    {
                        var sChain = Convert.ToBase64String(chainElement.Certificate.RawData);
                        interrogationInfo.value.Add(sChain);
                        EpcLogDebug("adding cert[" + sChain + "]");
                    }
                }
                return interrogationInfo;
            }
        }

        /// <summary>
        /// Returns the first certificate, in the order
        /// AvVpnServiceManager.Instance.FindCertificates yields them for this store and issuer,
        /// that has a private key when one is needed and is not flagged by Util.IsSelfSigned.
        /// Returns null if none qualifies. Skipped certificates are logged as warnings even when
        /// epcLogging is off.
        /// </summary>
        private X509Certificate2 FindCertificate(StoreLocation storeLocation, X500DistinguishedName issuer, bool needPrivateKey)
        {
            EpcLogDebug($"Searching for client certificate in {storeLocation} store ...");

            // Attempt to locate the client certificate using the specified issuer
            X509Certificate2 clientCertificate = null;
            var certByIssuer = AvVpnServiceManager.Instance.FindCertificates(storeLocation, issuer);

            foreach (var cert in certByIssuer)
            {
                // Show warnings for client certificates that may not fulfill any of the basic requirements
                if (needPrivateKey && !cert.HasPrivateKey)
                {
                    logger.LogWarn(TAG, $"No private key, skipping client certificate [{Environment.NewLine}{cert}]");
                    continue;
                }
                if (Util.IsSelfSigned(cert))
                {
                    logger.LogWarn(TAG, $"Self-signed, skipping client certificate [{Environment.NewLine}{cert}]");
                    continue;
                }
                EpcLogDebug($"Selected client certificate [{Environment.NewLine}{cert}]");
                clientCertificate = cert;
                break;
            }
            return clientCertificate;
        }

        /// <summary>
        /// Builds the chain without revocation checks. The boolean from Build is not used, so the
        /// caller gets whatever chain X509Chain could assemble, whether or not it validated.
        /// </summary>
        private X509Chain GetCertChain(X509Certificate2 certificate)
        {
            var buildChain = new X509Chain
            {
                ChainPolicy =
                {
                    RevocationMode = X509RevocationMode.NoCheck
                }
            };

            buildChain.Build(certificate);

            return buildChain;
        }

        private byte[] SignChallenge(X509Certificate2 certificate, byte[] challenge)
        {
            try
            {
                if (certificate.HasPrivateKey == false)
                    return null;
                System.Security.Cryptography.RSACryptoServiceProvider csp = (System.Security.Cryptography.RSACryptoServiceProvider)certificate.PrivateKey;
                System.Security.Cryptography.SHA1CryptoServiceProvider sha1 = new System.Security.Cryptography.SHA1CryptoServiceProvider();
                return csp.SignData(challenge, sha1);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// True when Util.GetDeviceID returns non-null. In that case the ID is returned in value as
        /// a single string encoded by Util.Base64Encode.
        /// </summary>
        private Interrogation_Info EvaluateEquipmentID(Interrogation_Literal literal)
        {
            EpcLogDebug($"EvaluateEquipmentID {literal}");
            {
                string deviceID = Util.GetDeviceID();
                bool found = (deviceID != null);
                EpcLogDebug($"found[{found}]");

                var interrogationInfo = new Interrogation_Info()
                {
                    result = found
                };
                if (found)
                {
                    interrogationInfo.value = new List<string> { Util.Base64Encode(deviceID) };
                }
                return interrogationInfo;
            }
        }

        private Interrogation_Info EvaluateOpswat(Interrogation_Literal literal)
        {
            EpcLogDebug($"EvaluateOpswat {literal}");
            // Only the trace line comes from here. The evaluation and its result object come
            // entirely from opMgr.
            return opMgr.EvaluateOpswat(literal);
        }

        /// <summary>
        /// True when Util.GetSerialNumber returns non-null. The serial itself is not returned, and
        /// the literal's values are ignored.
        /// </summary>
        private Interrogation_Info EvaluateIntune(Interrogation_Literal literal)
        {
            EpcLogDebug($"EvaluateIntune {literal}");
            {
                bool found = (Util.GetSerialNumber() != null);
                EpcLogDebug($"found[{found}]");
                return new Interrogation_Info() { result = found };
            }
        }
        #endregion
    }
}
