/*
 * Reads and writes the "MaxCruise" feature, scaling between its raw integer and a whole-number
 * value. Errors become status text sent through the device's IncludeTextMessage callback instead
 * of being thrown.
 */
using CANDeviceLibrary.Interfaces;
using Parallax.ViewModels;
namespace Parallax.Models;

public class MaxCruise {
    private IPCPDevice? Parallax;
	public MaxCruise(IPCPDevice? parallax)
	{
        Parallax = parallax;
    }

    protected string StatusMessage {
        set {
            if(Parallax != null) { 
                if(Parallax.IncludeTextMessage != null) {
					Parallax.IncludeTextMessage(value);
                }
            }   
        }
    }

	public async Task<int> ReadMaxCruise() {
		int output = 0;
		// Demo mode returns 99 without touching the feature.
		if (MainPageViewModel.Instance.IsDemoMode) {
			return 99;
		}
        await Task.Run(async () => {
            try {
				if (Feature.FeatureList.ContainsKey("MaxCruise")) { 
					int temp = await Feature.FeatureList["MaxCruise"].ReadInt(true);
					// Integer division runs first: a raw value of 6400 gives 6400/64 = 100, then
					// 100/1.6 + 0.5 = 63 after truncation.
					output = (int)((temp / 64 / 1.6) + 0.5);
				}
            }
            catch (Exception e) {
                StatusMessage = "MaxCruise Read Exception: " + e.Message;
            }
        });
		return output;
	}

	public async Task<bool> WriteMaxCruise(int value)
	{
		var complete = false;
		var success = false;
        await Task.Run(async () => {
			StatusMessage = "MaxCruise Write";
			try {
				var feature = Feature.FeatureList["MaxCruise"];
				// 63 becomes (int)6451.2 = 6451; Array.Reverse flips BitConverter's host byte
				// order before writing.
				byte[] temp = BitConverter.GetBytes((int)(value * 1.6 * 64.0));
				Array.Reverse(temp);
				if (await feature.WriteBytes(temp, true)) {
                    success = true;
                } 
				complete = true;
			}
			catch (Exception e) {
				StatusMessage = "MaxCruise Write Exception: " + e.Message;
				complete = true;
			}
		});
		while (!complete) {
			await Task.Delay(100);
        }
		return success;
    }
}
