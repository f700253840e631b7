/*
 * Runs the Wi-Fi Direct hotspot: a WiFiDirectAdvertisementPublisher in legacy mode, so ordinary
 * Wi-Fi clients join with the saved SSID and passphrase. Restart replaces any running publisher;
 * its status events and PerformanceManager's adapter check keep Status up to date. WinRT objects
 * are created only in Restart.
 */
using Milevan.Tools;
using Milevan.ViewModels.Pages;
using Windows.Devices.WiFiDirect;
using Windows.Security.Credentials;

namespace Milevan.Managers
{
    public enum WiFiSatusType
    {
        Stopped,
        Connecting,
        Running
    }

    internal class WiFiDirectManager
    {
        static readonly object lockObject = new();
        static WiFiDirectAdvertisementPublisher? publisher;
        static string ssid = "", pass = "";

        public static WiFiSatusType Status { get; private set; } = WiFiSatusType.Stopped;

        public static string SSID
        {
            get => ssid;
            set
            {
                ssid = value;
                Properties.Settings.Default.SSID = value;
                Properties.Settings.Default.Save();
            }
        }

        public static string PASS
        {
            get => pass;
            set
            {
                pass = value;
                Properties.Settings.Default.PASS = value;
                Properties.Settings.Default.Save();
            }
        }

        public static void Initialize()
        {
            ssid = Properties.Settings.Default.SSID;
            pass = Properties.Settings.Default.PASS;
        }

        public static void Restart()
        {
            lock (lockObject)
            {
                StopPublisher();
                publisher = new WiFiDirectAdvertisementPublisher();
                publisher.StatusChanged += OnStatusChanged;
                publisher.Advertisement.IsAutonomousGroupOwnerEnabled = true;
                publisher.Advertisement.LegacySettings.IsEnabled = true;
                publisher.Advertisement.LegacySettings.Ssid = SSID;
                publisher.Advertisement.LegacySettings.Passphrase = new PasswordCredential { Password = PASS };
                SetStatus(WiFiSatusType.Connecting);
                publisher.Start();
            }
        }

        public static void Stop()
        {
            lock (lockObject)
            {
                StopPublisher();
                SetStatus(WiFiSatusType.Stopped);
            }
        }

        public static void Free()
        {
            Stop();
        }

        /// <summary>
        /// Called every 5 seconds by PerformanceManager; while the hotspot is on, Running means the
        /// Wi-Fi Direct adapter is up and Connecting that it is not yet.
        /// </summary>
        public static void CheckWiFiDirectExist(bool exist)
        {
            if (Status == WiFiSatusType.Stopped)
                return;
            Status = exist ? WiFiSatusType.Running : WiFiSatusType.Connecting;
        }

        static void StopPublisher()
        {
            if (publisher is null)
                return;
            publisher.StatusChanged -= OnStatusChanged;
            publisher.Stop();
            publisher = null;
        }

        static void OnStatusChanged(WiFiDirectAdvertisementPublisher sender, WiFiDirectAdvertisementPublisherStatusChangedEventArgs args)
        {
            ConsoleLogHelper.WriteLine($"WiFi Direct publisher: {args.Status} ({args.Error})");
            lock (lockObject)
            {
                if (sender != publisher)
                    return;
                switch (args.Status)
                {
                    case WiFiDirectAdvertisementPublisherStatus.Started:
                        SetStatus(WiFiSatusType.Running);
                        break;
                    case WiFiDirectAdvertisementPublisherStatus.Stopped:
                    case WiFiDirectAdvertisementPublisherStatus.Aborted:
                        SetStatus(WiFiSatusType.Stopped);
                        break;
                }
            }
        }

        static void SetStatus(WiFiSatusType status)
        {
            Status = status;
            WiFiDirectViewModel.Instance.Clicked = status != WiFiSatusType.Stopped;
        }
    }
}
