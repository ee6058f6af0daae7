/*
 * Reads command-line settings into the shared configuration singleton, connects to a NetApp server
 * and reads counters for the one volume named by its UUID, then snapshot figures for that volume,
 * and prints the outcome as one PRTG object on the console. Settings must be registered before
 * parseArguments runs, and values are read from the configuration only after parsing succeeds.
 * Server calls run in a fixed order, because the snapshot query needs a value taken from the
 * volume counters. Most channels report free space, either by subtracting used from a total or by
 * subtracting a used percentage from 100.
 */
using System;
using System.Diagnostics;
using Lordalix.Logging;
using System.Collections.Generic;
using Lordalix.Config;
using Lordalix.Xml;
using NetApp.Manage;
using NetAppUtils;
using NetAppOntapAPI;

namespace Lordalix
{
	class VolumeSensor
	{
		/// <summary>
		/// Errors print a Prtg built with a second argument of true, while success builds
		/// Prtg("OK") and fills its Results list channel by channel.
		/// </summary>
		static void Main(string[] args)
		{
			// PRTG object
			Prtg prtg;

			// Create configuration object
			Config.Config Config = Lordalix.Config.Config.Instance;

			// Add items to configuration object
			Config.Items.Add(new ConfigItem(
				"Host",
				"host",
				"The host address of the server",
				true));
			Config.Items.Add(new ConfigItem(
				"User",
				"user",
				"The user to login",
				true));
			Config.Items.Add(new ConfigItem(
				"Password",
				"password",
				"The password for login",
				true));
			// Port defaults to 443 and is limited to the range 1 to 65535.
			Config.Items.Add(new ConfigItemInteger(
				"Port",
				"port",
				"The port of the server",
				443)
			{
				Minimum = 1,
				Maximum = 65535,
			});
            // HTTPS is held as an integer defaulting to 1; it is later turned into a bool, where 0
            // gives false and any other value gives true.
            Config.Items.Add(new ConfigItemInteger(
				"HTTPS",
				"https",
				"Use secure connection via HTTPS",
				1));
			Config.Items.Add(new ConfigItem(
				"SensorID",
				"sensorid",
				"The ID of the sensor",
				true));
            // Timeout defaults to 60 and is passed unchanged to the server connection.
            Config.Items.Add(new ConfigItemInteger(
                "Timeout",
                "timeout",
                "Timeout limit",
                60));
            Config.Items.Add(new ConfigItem(
                "UUID",
                "uuid",
                "Volume UUID",
                true));
            Config.Items.Add(new ConfigItem(
                "Debug",
                "debug",
                "Path to debug log",
                false));
            Config.Items.Add(new ConfigItem(
                "Cache",
                "cache",
                "Path to cache directory",
                false));
			
			// Parse configuration arguments
			string ErrorMessage;
			// If parsing fails, the error message becomes the sensor's output and Main returns
			// before any server contact.
			if (!Config.parseArguments(args, out ErrorMessage))
			{
				prtg = new Prtg(ErrorMessage, true);
				Console.WriteLine(prtg);
				return;
			}

			// Now we have the following initialized configuration items
			// host, port, user, password and sensorid
            string host = Config["Host"] as string;
            string user = Config["User"] as string;
            string pass = Config["Password"] as string;
            int port = (int)Config["port"];
            string sensorid = Config["sensorid"] as string;
			int timeout = (int)Config["Timeout"];
            // Convert.ToBoolean maps the integer HTTPS setting to the flag that NetAppServer
            // expects.
            bool https = Convert.ToBoolean(Config["https"]);
            // The logger is built from the whole configuration, after parsing, so it reads the
            // parsed values.
            Logger logger = Utils.CreateLogger(Config);
            string UUID = Config["UUID"] as string; 

            try
            {
                // The logger is passed by reference into the server object, which is then used for
                // every query below.
                NetAppServer server = new NetAppServer(host, port, user, pass, https, timeout, ref logger);

                logger.Debug(String.Format("Server: {0}", server.Info()));

                // The server returns its values as strings; Utils.Convert parses each one to the
                // numeric type it is given, along with a label.
                Dictionary<string, string> version = server.getVersion();
                int gen = Utils.Convert<int>(version["generation"], "gen");
                int major = Utils.Convert<int>(version["major"], "major");
                int minor = Utils.Convert<int>(version["minor"], "minor");

                Dictionary<string, string> API_version = server.getAPIVersion();
                int API_major = Utils.Convert<int>(API_version["major-version"], "api_major");
                int API_minor = Utils.Convert<int>(API_version["minor-version"], "api_minor");
                logger.Debug(String.Format("Ontapi: {0}.{1}", API_major, API_minor));

                // The counters come back as a string dictionary, and the lines below read fixed
                // keys from it; a missing key makes the indexer throw KeyNotFoundException, which
                // lands in the general catch and prints "Error".
                Dictionary<string, string> result = server.getVolumeCounter(UUID);

                //Start PRTG Output sensor data
                prtg = new Prtg("OK");

                long over_reserve = Utils.Convert<long>(result["overwrite-reserve"], "overwrite-reserve");
                long over_reserve_used = Utils.Convert<long>(result["overwrite-reserve-used"], "overwrite-reserve-used");
                int over_reserve_free_prc = 0;

                // The two overwrite-reserve channels are added only when some reserve is in use;
                // when used is 0 they are left out and the percentage stays 0.
                if (over_reserve_used != 0)
                {
                    // Long arithmetic truncates toward zero. A reserve of 200 with 50 used gives
                    // 150 * 100 / 200 = 75, and a reserve of 400 with 150 used gives 25000 / 400 =
                    // 62.
                    over_reserve_free_prc = (int)((over_reserve - over_reserve_used) * 100 / over_reserve);
                    prtg.Results.Add(new Result("Overwrite reserve free", (over_reserve - over_reserve_used))
                    {
                        Unit = UnitType.BytesDisk,
                        DecimalMode = DecimalModeType.One
                    });

                    prtg.Results.Add(new Result("% Overwrite reserve free", over_reserve_free_prc)
                    {
                        Unit = UnitType.Percent,
                        DecimalMode = DecimalModeType.One
                    });
                
                }

                // The volume state string becomes the sensor's status text, replacing the "OK" set
                // at construction.
                prtg.Text = result["state"];

                // The channel shows the free share of the snapshot reserve: 30 percent used is
                // reported as 70.
                int snapshot_reserve_used = Utils.Convert<int>(result["percentage-snapshot-reserve-used"], "percentage-snapshot-reserve-used");
                prtg.Results.Add(new Result("Snapshot reserve free %", (100 - snapshot_reserve_used))
                        {
                            Unit = UnitType.Percent,
                            DecimalMode = DecimalModeType.One
                        });

                ulong size = Utils.Convert<ulong>(result["size"], "size");
                ulong physical_used = Utils.Convert<ulong>(result["physical-used"], "physical-used");
                // Free physical bytes are size minus physical-used, computed as ulong and cast to
                // float for the channel value.
                prtg.Results.Add(new Result("Physical bytes free", (float)(size - physical_used))
                {
                    Unit = UnitType.BytesDisk,
                    DecimalMode = DecimalModeType.One
                });

                // physical bytes free %
                int physical_bytes_free = Utils.Convert<int>(result["physical-used-percent"], "physical-used-percent");
                // physical_bytes_free holds the used percentage read from the server, so the
                // channel value 100 minus it is the free share.
                prtg.Results.Add(new Result("Physical bytes free %", (100 - physical_bytes_free))
                {
                    Unit = UnitType.Percent,
                    DecimalMode = DecimalModeType.One
                });

                // size_available_for_snapshots
                ulong size_snapshots = NetAppUtils.Utils.Convert<ulong>(result["size-available-for-snapshots"], "size-available-for-snapshots");
                // The byte count is cast to float, as the other byte channels are.
                prtg.Results.Add(new Result("Size free for snapshots", (float)size_snapshots)
                {
                    Unit = UnitType.BytesDisk,
                    DecimalMode = DecimalModeType.One
                });


                // size_available
                ulong size_available = NetAppUtils.Utils.Convert<ulong>(result["size-available"], "size-available");
                prtg.Results.Add(new Result("Size free", (float)size_available)
                {
                    Unit = UnitType.BytesDisk,
                    DecimalMode = DecimalModeType.One
                });

                // size_used(%)
                int used_prc = Utils.Convert<int>(result["percentage-size-used"], "percentage-size-used");
                // As above, a used percentage is turned into a free one: 85 used gives 15.
                prtg.Results.Add(new Result("Size free %", (100 - used_prc))
                {
                    Unit = UnitType.Percent,
                    DecimalMode = DecimalModeType.One
                });

                // snapshot
                Dictionary<string, string> snapshot_result = server.getVolumeSnapshots(result["provenance-uuid"]);

                // Snapshot ages are parsed as short and reported in days.
                short oldest = Utils.Convert<short>(snapshot_result["oldest"], "oldest");
                // Oldest snapshot
                prtg.Results.Add(new Result("Oldest snapshot", oldest)
                {
                    Unit = UnitType.TimeDays
                });

                short latest = Utils.Convert<short>(snapshot_result["latest"], "latest");
                // Latest snapshot
                prtg.Results.Add(new Result("Latest snapshot", latest)
                {
                    Unit = UnitType.TimeDays
                });


                // The total snapshot size is reported in bytes on disk.
                ulong Total_Bytes = Utils.Convert<ulong>(snapshot_result["total_bytes"], "total_bytes");
                //Total bytes
                prtg.Results.Add(new Result("Snapshot Total bytes", (float)Total_Bytes)
                {
                    Unit = UnitType.BytesDisk,
                    DecimalMode = DecimalModeType.One
                });

                ulong count_snapshots = NetAppUtils.Utils.Convert<ulong>(snapshot_result["count_snapshots"], "count_snapshots");
                //# of Snapshots
                prtg.Results.Add(new Result("Snapshots #", (float)count_snapshots)
                {
                    Unit = UnitType.Count
                });

                // The value of the "busy" key is reported directly as a percentage.
                ulong busy = NetAppUtils.Utils.Convert<ulong>(snapshot_result["busy"], "busy_snapshots");
                //(%) of busy snapshots
                prtg.Results.Add(new Result("Busy snapshots %", (float)busy)
                {
                    Unit = UnitType.Percent,
                    DecimalMode = DecimalModeType.One
                });

                // Output is written once, after every channel has been added, so no partial result
                // is printed from this block.
                Console.WriteLine(prtg);
            }
            catch (System.TimeoutException ex)
            {
                // The exception message is appended right after "Timeout" with no separator.
                prtg = new Prtg("Timeout" + ex.Message, true);
                Console.WriteLine(prtg);
            }
            catch (NaAuthException ex)
            {
                // Authentication failures log the message and, if present, one level of inner
                // exception before reporting a login error.
                logger.Error(String.Format("Auth Error Exception: {0}", ex.Message));
                if (ex.InnerException != null)
                    logger.Error(String.Format("Auth Error Exception Inner Exception: {0}", ex.InnerException.Message));
                prtg = new Prtg("Bad login/password ", true);
                Console.WriteLine(prtg);
            }
            catch (NaApiFailedException ex)
            {
                // API failures follow the same pattern: log the message and any inner message,
                // then print an error result.
                logger.Error(String.Format("API Failed Exception: {0}", ex.Message));
                if (ex.InnerException != null)
                    logger.Error(String.Format("API Failed Exception Inner Exception: {0}", ex.InnerException.Message));

                prtg = new Prtg("API failed", true);
                Console.WriteLine(prtg);
            }
            catch (NaProtocolException ex)
            {
                // Protocol errors are logged the same way and reported as "Protocol Error".
                logger.Error(String.Format("Protocol Error Exception: {0}", ex.Message));
                if (ex.InnerException != null)
                    logger.Error(String.Format("Protocol Error Exception Inner Exception: {0}", ex.InnerException.Message));

                prtg = new Prtg("Protocol Error", true);
                Console.WriteLine(prtg);
            }
            catch (Exception ex)
            {
                // The general handler comes last so the more specific NetApp and timeout handlers
                // above take precedence; anything else is reported as "Error".
                logger.Error(String.Format("Error Exception: {0}", ex.Message));
                if (ex.InnerException != null)
                    logger.Error(String.Format("Error Exception Inner Exception: {0}", ex.InnerException.Message));
                prtg = new Prtg("Error", true);
                Console.WriteLine(prtg);
            }

            // When a debugger is attached, the program waits for Enter so the console output stays
            // visible.
            if(Debugger.IsAttached)
            Console.ReadLine();
		}
	}
}
