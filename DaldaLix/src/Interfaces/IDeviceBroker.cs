/*
 * Contract a device broker meets: device identity and token, current state as a string, uploading,
 * writing and installing files and firmware, plus cleanup, token renewal and resume.
 */
using DaldaLix.Models;
using System;
using System.IO;
using System.Threading.Tasks;

namespace DaldaLix.Interfaces
{
	public interface IDeviceBroker
	{
        string SerialNumber { get; }
        string Sku { get; }
        string Token { get; }
		bool GotToCleanup { get; set; }
		bool IsExpectedToReconnect { get; }
		Task<string> GetDeviceState();
		Task<string> UploadFile(UploadFile uploadFile, Action<int> progressAction);
        Task<bool> InstallFile(byte[] fileData, DownloadFile downloadFile, Action<int> progressAction, Action<string> progressMessageAction, string tempFileLocation = "");
        Task WriteFile(Stream fileData, string fileName, int lenData);
        Task InstallFirmware(string networkUri);
		Task Cleanup();
		Task RenewToken();
		Task Resume();

    }
}
