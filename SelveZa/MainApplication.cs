/*
 * Registers the Android application class. Its constructor takes the runtime's JNI handle, and
 * MauiProgram.CreateMauiApp builds its MAUI app.
 */
using Android.App;
using Android.Runtime;
using Shiny;
using Shiny.BluetoothLE;

namespace SelveZa;

[Application]
public class MainApplication : MauiApplication
{
	public MainApplication(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership)
	{
	}

    protected override MauiApp CreateMauiApp()
    {
        return MauiProgram.CreateMauiApp();
    }
}
