/*
 * Programs firmware images through a PhaserBootloader and passes a few device calls on to it.
 * ProgramAsync takes one of two paths. It can hand the whole byte array to the bootloader's DFU
 * routine. Otherwise it builds an Image whose flash type comes from the first byte of the data,
 * parses it and fills its header, then sends it to the EEPROM, FPGA or general programming call.
 * The remaining methods await the bootloader method of the same name.
 */
using System;
using System.Threading.Tasks;
using CANDeviceLibrary.Interfaces;
using PhaserBootloaderLibrary;
using Image = PhaserBootloaderLibrary.Image;

namespace DaldaLix.Extensions
{
	public static class PulsarProtocolExtensions
	{
        /// <summary>
        /// Returns false without programming when the bootloader is null, the data is null or
        /// empty, the first byte is not X, F, E, D or d, or Parse fails; otherwise it returns the
        /// bootloader's result.
        /// </summary>
        public static async Task<bool> ProgramAsync(this PhaserBootloader phaserBootloader, byte[] fileBytes, Action<int> progressAction, Action<string> progressMessageAction, bool isSetBootloaderMode, int location = 0, bool isParallax = false, bool isDFU = false, string tempFileName = "")
		{
			if(phaserBootloader != null && fileBytes != null && fileBytes.Length > 0)
			{
				if (isDFU)
				{
					return await phaserBootloader.ProgramDFU(fileBytes, tempFileName,
                        progressAction,
                        errorMessage =>	
						{
							// Only error code 0x05 is reported, passed on as the constant's name;
							// other error codes and every command callback are ignored.
							if (errorMessage == EXT_ERROR_FW_VERSION_FAILURE && progressMessageAction != null)
							{
								progressMessageAction.Invoke("EXT_ERROR_FW_VERSION_FAILURE");
							}
						},
						commandId =>
						{
						});
				}
				else
				{
					Image image = null;
					switch ((char)fileBytes[0])
					{
						case 'X':
							image = new Image(new XMCFlash(), (byte)LocationType.Main);
							break;
						case 'F':
							image = new Image(new AlteraFPGAFlash(AlteraFPGAFlash.FlashSize.FLASH_SIZE_64MB), (byte)LocationType.Main);
							break;
						case 'E':
							image = new Image(new EEPROM(isParallax), (byte)LocationType.Main);
							break;
						case 'D':
						case 'd':
							char dspic = 'D';
							// The variant comes from the file name, not the leading byte:
							// "/module.PIC2" gives 'd' and any other name gives 'D'.
							if (tempFileName.Contains("PIC2"))
							{
								dspic = 'd';
							}
							image = new Image(new DsPICFlash(dspic), (byte)LocationType.Main);
							break;
					}

					if (image != null && image.Parse(fileBytes))
					{
						image.FillAppHeader();

						// Leading bytes X, D and d all fall through to the general Program call.
						switch ((char)fileBytes[0])
						{
							case 'E':
								return await phaserBootloader.ProgramEEProm(image, true, false, progressAction, progressMessageAction, isSetBootloaderMode, true, location);
							case 'F':
								return await phaserBootloader.ProgramFPGA(image, true, true, progressAction, progressMessageAction, location);
							default:
								return await phaserBootloader.Program(image, true, true, progressAction, progressMessageAction, isSetBootloaderMode, location, isParallax);
						}
					}
				}

			}

			return false;
		}

		public static async Task<PCPDeviceInfo> GetDeviceInfo(this PhaserBootloader phaserBootloader)
		{
			if (phaserBootloader != null)
			{
				return await phaserBootloader.GetDeviceInfo();
			}

			return null;
		}

		public async static Task WaitForReboot(this PhaserBootloader phaserBootloader)
		{
			await phaserBootloader.WaitForReboot();
			return;
		}

		public async static Task WaitForShutdown(this PhaserBootloader phaserBootloader)
		{
			await phaserBootloader.WaitForShutdown();
			return;
		}

		public async static Task WaitForStartup(this PhaserBootloader phaserBootloader)
		{
			await phaserBootloader.WaitForStartup();
			return;
		}

		public async static Task ClearDTCs(this PhaserBootloader phaserBootloader)
		{
			await phaserBootloader.ClearDTCs();
		}

		public async static Task<string> ReadandClearErrorLog(this PhaserBootloader phaserBootloader)
		{
			return await phaserBootloader.ReadandClearErrorLog(null);
		}

		public static byte EXT_ERROR_FW_VERSION_FAILURE = 0x05;
	}
}
