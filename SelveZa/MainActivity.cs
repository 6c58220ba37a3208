/*
 * Declares the splash-themed main launcher activity. Single-top launch reuses an instance already
 * on top, and the listed screen, orientation, UI mode and density changes are handled without
 * recreating it. Intent filters register it for USB device attached and detached actions. It adds
 * no code to the MAUI base activity.
 */
using System.Collections.Concurrent;
using Android.App;
using Android.Content.PM;
using Android.Hardware.Usb;
using Android.OS;
using Android.Runtime;
using CommunityToolkit.Maui.Alerts;
using Microsoft.Maui.ApplicationModel;
using Shiny;
using Shiny.BluetoothLE;
using static Android.Manifest;

namespace SelveZa
{
    [Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, LaunchMode = LaunchMode.SingleTop, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
    [Android.App.IntentFilter(new string[] { "android.hardware.usb.action.USB_DEVICE_ATTACHED" })]
    [Android.App.IntentFilter(new string[] { "android.hardware.usb.action.USB_DEVICE_DETACHED" })]
    public class MainActivity : Microsoft.Maui.MauiAppCompatActivity
    {

    }
}
