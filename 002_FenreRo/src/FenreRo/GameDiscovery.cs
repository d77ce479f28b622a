/*
 * Finds and validates a game install for the fixed Region and Version. Check accepts a folder only
 * if it holds the game executable and a version.xml whose realm and version match, and returns
 * null or a reason key. Locate gathers candidate folders from launcher preference files, registry
 * entries, the ancestors of the setup's own folder and common install roots, and returns the first
 * one Check accepts. Each helper turns missing folders, unreadable files and registry or XML
 * errors into empty results, so a failing source is skipped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;

namespace FenreRo {
    internal static class GameDiscovery {
        internal const string Region = "EU";
        internal const string Version = "2.4.2.1";

        /// <summary>
        /// With DTDs prohibited and a 4,000,000 character cap, such files throw XmlException, which
        /// callers treat as invalid or empty.
        /// </summary>
        internal static XDocument ReadXml(string path) {
            var settings = new XmlReaderSettings {
                DtdProcessing = DtdProcessing.Prohibit,
                MaxCharactersInDocument = 4000000
            };
            using(var reader = XmlReader.Create(path,settings)) return XDocument.Load(reader);
        }

        /// <summary>
        /// Returns null when the folder is usable, else invalid, region or version;
        /// allowOtherVersion skips only the version test.
        /// </summary>
        internal static string Check(string directory,bool allowOtherVersion=false) {
            if(string.IsNullOrWhiteSpace(directory) ||
                !File.Exists(Path.Combine(directory,"WorldOfTanks.exe")) ||
                !File.Exists(Path.Combine(directory,"version.xml"))) return "invalid";
            try {
                var root=ReadXml(Path.Combine(directory,"version.xml")).Root;
                var meta=root.Element("meta");
                var gameVersion=(string)root.Element("version") ?? "";
                // A missing meta element or realm counts as the wrong region; realm is trimmed and
                // compared ignoring case, so " eu " passes.
                if(meta==null || !string.Equals(((string)meta.Element("realm")??"").Trim(),
                    Region,StringComparison.OrdinalIgnoreCase)) {
                    return "region";
                }
                // The version must be v. plus the exact version, then whitespace or the end:
                // v.2.4.2.1 #5 passes, v.2.4.2.10 fails.
                if(!allowOtherVersion && !Regex.IsMatch(gameVersion.Trim(),
                    "^v\\."+Regex.Escape(Version)+"(?:\\s|$)")) return "version";
                return null;
            } catch(XmlException) {
                return "invalid";
            } catch(IOException) {
                return "invalid";
            } catch(UnauthorizedAccessException) {
                return "invalid";
            }
        }

        /// <summary>
        /// Returns null when no candidate passes.
        /// </summary>
        internal static string Locate(bool allowOtherVersion=false) {
            var registry=ReadRegistry();
            // Listed once because the roots feed both the launcher folder search and the final
            // candidates.
            var roots=SearchRoots().ToList();
            // Registry folders holding the launcher executable are also read for their preference
            // files.
            var starters=new List<string>(registry.Where(path =>
                File.Exists(Path.Combine(path,"wgc.exe"))));
            starters.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Wargaming.net","GameCenter"));
            foreach(var process in Process.GetProcessesByName("wgc")) using(process) {
                try {
                    // Reading another process's module can throw when access is denied or the
                    // process has exited; that process is skipped.
                    starters.Add(Path.GetDirectoryName(process.MainModule.FileName));
                } catch(System.ComponentModel.Win32Exception) {
                } catch(InvalidOperationException) {
                }
            }
            foreach(var root in roots)
                starters.AddRange(Directories(Path.Combine(root,"Wargaming.net"),"GameCenter*"));
            // Order sets priority: preference entries, registry folders, ancestors of the setup
            // folder, then common roots; each folder is tried itself, then its subfolders that
            // pass IsTanksFolder. Distinct keeps the first spelling ignoring case, and since the
            // chain is lazy, FirstOrDefault stops listing folders at the first match.
            var candidates=starters.Distinct(StringComparer.OrdinalIgnoreCase)
                .SelectMany(ReadPreferences)
                .Concat(registry)
                .Concat(Ancestors(AppDomain.CurrentDomain.BaseDirectory))
                .Concat(roots.SelectMany(root => new[]{ root, Path.Combine(root,"Wargaming.net") }))
                .SelectMany(folder => new[]{ folder }.Concat(
                    Directories(folder,"*").Where(IsTanksFolder)))
                .Distinct(StringComparer.OrdinalIgnoreCase);
            return candidates.FirstOrDefault(folder => Check(folder,allowOtherVersion)==null);
        }

        private static IEnumerable<string> ReadPreferences(string directory) {
            var path=Path.Combine(directory,"preferences.xml");
            if(!File.Exists(path)) return new string[0];
            try {
                // Only the first games_manager element is read.
                var manager=ReadXml(path).Descendants("games_manager").FirstOrDefault();
                if(manager==null) return new string[0];
                var selectedGames=manager.Element("selectedGames");
                // Missing elements cast to null and are dropped by AbsoluteDirectory, as are
                // listed folders that no longer exist.
                string[] names={
                    (string)manager.Element("current_game"),
                    selectedGames==null ? null : (string)selectedGames.Element("WOT")
                };
                return names.Concat(manager.Descendants("working_dir").Select(item => item.Value))
                    .Select(AbsoluteDirectory).Where(folder => folder!=null).ToArray();
            } catch(XmlException) {
                return new string[0];
            } catch(IOException) {
                return new string[0];
            } catch(UnauthorizedAccessException) {
                return new string[0];
            }
        }

        private static List<string> ReadRegistry() {
            var found=new List<string>();
            // Both hives and both views are read, so one install can appear several times;
            // Locate's Distinct removes repeats. An error skips only the rest of that hive and
            // view.
            foreach(RegistryHive hive in new[]{ RegistryHive.CurrentUser, RegistryHive.LocalMachine }) {
                foreach(RegistryView view in new[]{ RegistryView.Registry64, RegistryView.Registry32 }) {
                    try {
                        using(var root=RegistryKey.OpenBaseKey(hive,view))
                        using(var application=root.OpenSubKey(
                                @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\wgc.exe"))
                        using(var uninstall=root.OpenSubKey(
                                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")) {
                            // The App Paths default value is the launcher executable path,
                            // possibly quoted; its folder is kept.
                            if(application!=null) AddDirectory(found,
                                Path.GetDirectoryName(((application.GetValue("") as string) ?? "")
                                    .Trim('"')));
                            if(uninstall==null) continue;
                            foreach(var name in uninstall.GetSubKeyNames()) {
                                using(var program=uninstall.OpenSubKey(name)) {
                                    if(program==null) continue;
                                    var installPath=program.GetValue("InstallLocation") as string;
                                    var label=program.GetValue("DisplayName") as string ?? "";
                                    // An entry counts when its install path passes IsTanksFolder
                                    // or its display name contains one of three names, ignoring
                                    // case.
                                    if(IsTanksFolder(installPath) ||
                                            Regex.IsMatch(label,
                                                "World of Tanks|Wargaming|Game Center",
                                                RegexOptions.IgnoreCase)) {
                                        AddDirectory(found,installPath);
                                    }
                                }
                            }
                        }
                    } catch(System.IO.IOException) {
                    } catch(ArgumentException) {
                    } catch(UnauthorizedAccessException) {
                    } catch(SecurityException) {
                    }
                }
            }
            return found;
        }

        private static void AddDirectory(List<string> list,string path) {
            var directory=AbsoluteDirectory(path);
            if(directory!=null) list.Add(directory);
        }

        /// <summary>
        /// Trims spaces and quotes and expands environment variables, then requires a rooted path
        /// to an existing folder: a quoted %ProgramFiles% path resolves, a relative one such as
        /// Games gives null.
        /// </summary>
        private static string AbsoluteDirectory(string path) {
            if(string.IsNullOrWhiteSpace(path)) return null;
            try {
                path=Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
                return Path.IsPathRooted(path) && Directory.Exists(path)
                    ? Path.GetFullPath(path) : null;
            } catch(ArgumentException) {
                return null;
            } catch(NotSupportedException) {
                return null;
            } catch(IOException) {
                return null;
            }
        }

        /// <summary>
        /// Matches the three words of the game's name, ignoring case, joined by any run of spaces,
        /// underscores or hyphens, or by nothing.
        /// </summary>
        private static bool IsTanksFolder(string path) {
            return path!=null && Regex.IsMatch(path,@"world[ _-]*of[ _-]*tanks",RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// A missing or unreadable folder yields an empty array.
        /// </summary>
        private static string[] Directories(string directory,string pattern) {
            try {
                return Directory.Exists(directory)
                    ? Directory.GetDirectories(directory,pattern) : new string[0];
            } catch(IOException) {
                return new string[0];
            } catch(UnauthorizedAccessException) {
                return new string[0];
            }
        }

        /// <summary>
        /// Both program-files folders, then each ready fixed drive's root and two named subfolders;
        /// drives are read only when enumeration reaches them.
        /// </summary>
        private static IEnumerable<string> SearchRoots() {
            yield return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            yield return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            foreach(var drive in DriveInfo.GetDrives().Where(drive =>
                    drive.DriveType==DriveType.Fixed && drive.IsReady)) {
                yield return drive.Name;
                yield return Path.Combine(drive.Name,"Games");
                yield return Path.Combine(drive.Name,"Wargaming");
            }
        }

        /// <summary>
        /// Walks from the given folder up to its drive root, so a setup run inside the game folder
        /// or below it finds that folder.
        /// </summary>
        private static IEnumerable<string> Ancestors(string directory) {
            for(var item=new DirectoryInfo(directory);item!=null;item=item.Parent)
                yield return item.FullName;
        }
    }

    /// <summary>
    /// Carries a Key and an optional Detail; the base Message keeps its default.
    /// </summary>
    internal sealed class SetupError:Exception {
        internal readonly string Key;
        internal readonly string Detail;
        internal SetupError(string key,string detail=null) {
            Key=key;
            Detail=detail;
        }
    }
}
