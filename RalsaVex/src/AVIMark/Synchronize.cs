/*
 * Reads client records from AVIMark data files in a configured folder. When that folder is a UNC
 * path and credentials are configured, it first connects to the network share. RunSync walks
 * CLIENT.V2$ one fixed-size record at a time with ReadStruct, follows each record's two offsets
 * into PHRASE.V2$ for the cell and spouse cell numbers, and builds one PhoneClient per record,
 * numbered by its position in the file. SetupConfiguration and SetupLogger must be called before
 * RunSync, which uses both fields without null checks. An exception during the walk ends it, and
 * the clients read so far are returned.
 */
using Garvaria.Core.DatabaseModels;
using RalsaVex.CRMSync;
using RalsaVex.Helper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using static AVIMark.Layouts;

namespace AVIMark
{
    public static class FileStreamExtensions
    {
        /// <summary>
        /// Reads Marshal.SizeOf(T) bytes from the current position, pins the buffer so the
        /// marshaler can copy from a fixed address into T, then releases the pin; the stream is
        /// left just past the record.
        /// </summary>
        public static T ReadStruct<T>(this FileStream stream) where T : struct
        {
            var sz = Marshal.SizeOf(typeof(T));
            var buffer = new byte[sz];
            _ = stream.Read(buffer, 0, sz);
            var pinned = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            T structure = (T)Marshal.PtrToStructure(pinned.AddrOfPinnedObject(), typeof(T));
            pinned.Free();
            return structure;
        }
    }
    public class SyncClient : ISyncClient
    {
        [DllImport("mpr.dll")]
        private static extern int WNetAddConnection2(ref NETRESOURCE netResource, string password, string username, int flags);

        private struct NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        public event System.EventHandler<List<PhoneClient>> ClientUpdate;
        private IConfiguration _configuration;
        private ILogger _logger;
        /// <summary>
        /// Returns an empty list when no AVIMark Path is configured, and a possibly partial list
        /// when reading fails.
        /// </summary>
        public List<PhoneClient> RunSync()
        {
            var clientData = new List<PhoneClient>();
            var path = _configuration.GetSection("AVIMark")["Path"];
            if (string.IsNullOrEmpty(path))
            {
                _logger.LogInformation("No path found");
                return clientData;
            }

            try
            {
                // Runs before the files are opened, because on a UNC path the open needs the share
                // connection in place.
                EnsureNetworkAccess(path);

                using FileStream fs = new FileStream(Path.Combine(path, "CLIENT.V2$"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using FileStream ps = new FileStream(Path.Combine(path, "PHRASE.V2$"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // Marshal.SizeOf gives 20+30+3+8+12+12 bytes of fields plus two 4-byte ints, 93 in
                // all, the record length that ReadStruct advances by.
                var size = Marshal.SizeOf(typeof(ClientV2));
                var buffer = new byte[500];
                while (fs.Position < fs.Length)
                {
                    // A record's number is its 1-based index in the file: a read starting at
                    // position 186 gives 186 / 93 + 1 = 3, and that value becomes ClientId.
                    var recordNo = fs.Position / size;
                    recordNo += 1;
                    var cell = string.Empty;
                    var spouseCell = string.Empty;
                    var record = fs.ReadStruct<ClientV2>();
                    // Offsets into PHRASE.V2$ are 1-based, hence the -1 on seek, and values of 1
                    // or less mean no text. The first byte read is the text length, so at most 255
                    // bytes follow, which fits the 500-byte buffer.
                    if (record.CellLocation > 1)
                    {
                        ps.Seek(record.CellLocation - 1, SeekOrigin.Begin);
                        var len = ps.ReadByte();
                        if (len > 0)
                        {
                            ps.Read(buffer, 0, len);
                            cell = Encoding.ASCII.GetString(buffer, 0, len);
                        }
                    }
                    if (record.SpouseCellLocation > 1)
                    {

                        ps.Seek(record.SpouseCellLocation - 1, SeekOrigin.Begin);
                        var len = ps.ReadByte();
                        if (len > 0)
                        {
                            ps.Read(buffer, 0, len);
                            spouseCell = Encoding.ASCII.GetString(buffer, 0, len);
                        }
                    }
                    // The area code and phone are joined with dashes removed, so "770" and
                    // "263-7111" give "7702637111"; the other numbers only lose their dashes.
                    // HomePhone and the user-defined fields stay unset.
                    var client = new PhoneClient()
                    {
                        ClientId = recordNo.ToString(),
                        FirstName = record.FirstName(),
                        LastName = record.LastName(),
                        Phone = record.AreaCode() + record.Phone().Replace("-", ""),
                        WorkPhone = record.Work().Replace("-", "") ?? "",
                        FaxNo = record.Fax().Replace("-", ""),
                        CellPhone = cell.Replace("-", ""),
                        SpouseCell = spouseCell.Replace("-", ""),
                    };
                    clientData.Add(client);
                }

                return clientData;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                _logger.LogError("Error: " + ex.Message);
                // The list holds every record completed before the failure, so callers cannot tell
                // a partial read from a full one.
                return clientData;
            }
        }

        public void SetupConfiguration(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public void SetupLogger(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Reads NetworkUsername and NetworkPassword from the AVIMark section and connects to the
        /// share part of the path. Failures only log a warning, and a later file open that needs
        /// the share then fails inside RunSync's catch.
        /// </summary>
        private void EnsureNetworkAccess(string path)
        {
            if (!path.StartsWith("\\\\")) return; // not a UNC path

            var user = _configuration.GetSection("AVIMark")["NetworkUsername"];
            var pass = _configuration.GetSection("AVIMark")["NetworkPassword"];

            if (string.IsNullOrEmpty(user)) return; // no credentials supplied - hope machine has access already

            // decrypt stored password
           pass = CredentialProtector.Decrypt(pass);

            // Extract share portion: \\server\share (first two segments after leading \\)
            var sharePath = GetSharePath(path);
            var netRes = new NETRESOURCE
            {
                dwType = 1, // RESOURCETYPE_DISK
                lpRemoteName = sharePath
            };

            // 0 = success; 1219 = already have connection (different creds) -> ignore
            var rc = WNetAddConnection2(ref netRes, pass, user, 0);
            // Other non-zero codes are only logged; the sync goes on and relies on whatever access
            // the machine already has.
            if (rc != 0 && rc != 1219)
            {
                _logger.LogWarning("WNetAddConnection2 to {SharePath} failed with error code {ErrorCode}", sharePath, rc);
            }
        }

        /// <summary>
        /// For example, "\\server\share\data\avi" is trimmed to "server\share\data\avi", split, and
        /// rebuilt as "\\server\share". With fewer than two segments the input is returned
        /// unchanged.
        /// </summary>
        private static string GetSharePath(string uncPath)
        {
            var normalized = uncPath.TrimStart('\\');
            var parts = normalized.Split('\\');
            if (parts.Length >= 2)
            {
                return $"\\\\{parts[0]}\\{parts[1]}"; // \\server\share
            }
            return uncPath;
        }
    }



}
