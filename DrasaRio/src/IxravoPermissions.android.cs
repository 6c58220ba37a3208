/*
 * Checks the Android runtime permissions needed for Bluetooth and, unless asked only to check,
 * requests them until they are granted. On Android 12 or later it relies on Android12Bluetooth,
 * which covers scan and connect. Earlier versions need both location-when-in-use and the older
 * Bluetooth permission, the latter through AndroidBluetooth. In request mode it shows an alert and
 * requests again in a loop, so the call does not return while the user keeps refusing. Exceptions
 * from the checks, requests or alerts make it return false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using DrasaRio.Interfaces;

namespace DrasaRio
{
    public class IxravoPermissions : IPermissions
    {
        public async Task<bool> GetCheckPermissions(bool checkOnly = false) {
            try {
                PermissionStatus statusBluetooth;

            // Android 12 and later use the scan and connect permissions; earlier versions need
            // location plus the older Bluetooth permission.
            if (Microsoft.Maui.Devices.DeviceInfo.Version.Major >= 12) {
                statusBluetooth = await Permissions.CheckStatusAsync<Android12Bluetooth>();

                if (checkOnly) {
                    return (statusBluetooth == PermissionStatus.Granted);       // return before displaying a Alert or prompt for authorization
                }

                // Only a Granted status ends this loop, and every pass shows the alert before
                // asking again. Android12Bluetooth returns Restricted when just one of its two
                // permissions is granted, and that keeps the loop going.
                while (statusBluetooth != PermissionStatus.Granted) {
                    await Application.Current!.MainPage!.DisplayAlert("Alert", "This application requires bluetooth services to communicate with your device using bluetooth. Please choose ALLOW.", "OK");
                    if (statusBluetooth != PermissionStatus.Granted) {
                        statusBluetooth = await Permissions.RequestAsync<IxravoPermissions.Android12Bluetooth>();
                    }

                }
            } else {

                statusBluetooth = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
                var statusBluetooth2 = await Permissions.CheckStatusAsync<AndroidBluetooth>();

                if (checkOnly) {
                    return (statusBluetooth == PermissionStatus.Granted && statusBluetooth2 == PermissionStatus.Granted);       // return before displaying a Alert or prompt for authorization
                }

                // Both statuses must be Granted; each pass asks again only for those still
                // missing.
                while (statusBluetooth != PermissionStatus.Granted || statusBluetooth2 != PermissionStatus.Granted) {
                    await Application.Current!.MainPage!.DisplayAlert("Alert", "This application requires location and bluetooth services to communicate with your device using bluetooth. Please choose either WHILE USING THIS APP or ALWAYS ALLOW.", "OK");

                    if (statusBluetooth != PermissionStatus.Granted) {
                        statusBluetooth = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
                    }
                    if (statusBluetooth2 != PermissionStatus.Granted) {
                        statusBluetooth2 = await Permissions.RequestAsync<AndroidBluetooth>();
                    }
                }
            }
            } catch (Exception ex) {
                // Any exception is logged and the permissions are reported as not granted.
                System.Console.WriteLine("Permissions exception: " + ex.Message);
                return false;
            }


            // Outside check-only mode the result is true; it is reached only once the loops
            // end.
            return true;
        }

        /// <summary>
        /// Wraps the single older BLUETOOTH permission as a runtime permission.
        /// </summary>
        public class AndroidBluetooth : Permissions.BasePlatformPermission
        {
            public override (string androidPermission, bool isRuntime)[] RequiredPermissions =>
                new List<(string androidPermission, bool isRuntime)>
                {
                (global::Android.Manifest.Permission.Bluetooth, true)
                }.ToArray();

            /// <summary>
            /// Any DoCheck result other than Granted is reported as Denied.
            /// </summary>
            public override Task<PermissionStatus> CheckStatusAsync()
            {
                if (DoCheck(global::Android.Manifest.Permission.Bluetooth) == PermissionStatus.Granted)
                    return Task.FromResult(PermissionStatus.Granted);

                return Task.FromResult(PermissionStatus.Denied);

            }

            /// <summary>
            /// Skips the prompt when the permission is already granted; since only one permission
            /// is asked for, exactly one granted result means Granted.
            /// </summary>
            public override async Task<PermissionStatus> RequestAsync()
            {
                if (await CheckStatusAsync() == PermissionStatus.Granted)
                    return PermissionStatus.Granted;

                var result = await DoRequest(global::Android.Manifest.Permission.Bluetooth);

                if (result.GrantResults.Count(x => x == global::Android.Content.PM.Permission.Granted) == 1)
                    return PermissionStatus.Granted;

                return PermissionStatus.Denied;
            }
        }
        /// <summary>
        /// Models the Android 12 pair of Bluetooth permissions, scan and connect, both as runtime
        /// permissions.
        /// </summary>
        public class Android12Bluetooth : Permissions.BasePlatformPermission
        {
            public override (string androidPermission, bool isRuntime)[] RequiredPermissions =>
                new List<(string androidPermission, bool isRuntime)>
                {
            (global::Android.Manifest.Permission.BluetoothScan, true),
            (global::Android.Manifest.Permission.BluetoothConnect, true)
                }.ToArray();

            /// <summary>
            /// The scan permission alone decides Granted, without checking connect. Connect without
            /// scan gives Restricted, and neither gives Denied.
            /// </summary>
            public override Task<PermissionStatus> CheckStatusAsync()
            {
                if (DoCheck(global::Android.Manifest.Permission.BluetoothScan) == PermissionStatus.Granted)
                    return Task.FromResult(PermissionStatus.Granted);

                if (DoCheck(global::Android.Manifest.Permission.BluetoothConnect) == PermissionStatus.Granted)
                    return Task.FromResult(PermissionStatus.Restricted);

                return Task.FromResult(PermissionStatus.Denied);

            }

            public override async Task<PermissionStatus> RequestAsync()
            {
                if (await CheckStatusAsync() == PermissionStatus.Granted)
                    return PermissionStatus.Granted;

                var result = await DoRequest(global::Android.Manifest.Permission.BluetoothScan, global::Android.Manifest.Permission.BluetoothConnect);

                // Two granted results give Granted, one gives Restricted and none gives Denied;
                // e.g. scan granted but connect refused yields Restricted.
                int granted = result.GrantResults.Count(x => x == global::Android.Content.PM.Permission.Granted);

                switch (granted) {
                    case 1: return PermissionStatus.Restricted;
                    case 2: return PermissionStatus.Granted;

                    default: return PermissionStatus.Denied;
                }
            }
        }
    }
}
