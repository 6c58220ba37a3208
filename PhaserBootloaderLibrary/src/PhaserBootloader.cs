using System;
using System.Linq;
using System.Text;
using CANDeviceLibrary;
using CANDeviceLibrary.Interfaces;
using Salsa20LibraryCS;
using System.Threading.Tasks;

namespace PhaserBootloaderLibrary
{
	public class PhaserBootloader
	{
		public IPCPDevice CANDevice;
        public bool CALBootOff;

		public bool ProgramResetNeeded;

		public PhaserBootloader(IPCPDevice canDevice, bool calBootOff = false)
		{
            CALBootOff = calBootOff;
            CANDevice = canDevice;
			ProgramResetNeeded = false;
		}

		public async Task<bool> ProgramStart(Phaser_Types.ext extension)
		{
			//set the MTA to the start of the program, thus entering boot mode (application will be vectored to the bootloader at the next reset)
			bool ret = await CANDevice.ProgramStart(extension);

            //we need to wait just a moment for the device to think about entering bootloader mode
            if (ret)
            {
                //if success, make sure a device reset happens before a write.
                await Task.Delay(1500);
                ProgramResetNeeded = true;
            }
			return ret;
		}

		public async Task<bool> ProgramReset(bool doXMCVerify = false)
		{
			bool ret = true;

			//download the CRC of the internal flash to upload so that the mux never executes the follower application while updating
			if (doXMCVerify)
			{
				ret = await CANDevice.SetMTA(Phaser_Types.ext.Main, 134234112);
				if (ret)
				{
					ret = await CANDevice.Verify(0);
					await Task.Delay(6000);
				}
			}
			if (ret)
			{
				ret = await CANDevice.ProgramReset();
				ProgramResetNeeded = !ret;
			}
			return ret;
		}

		/// <summary>
		/// Gets the phaser device information.
		/// </summary>
		/// <returns>PCPDeviceInfo.</returns>
		public async Task<PCPDeviceInfo> GetDeviceInfo()
		{

			PCPDeviceInfo di = null;
			if (CANDevice != null)
			{
				CANDevice.UserFeedbackAction = "Getting Device Information";
                CANDevice.UserFeedbackAction = "Please wait...";

                //Make sure we talk to the XMC on start device
                if (CANDevice.SwitchDevice(0) != null)
                {
                    throw new Exception("Cannot switch to main device");
                }

                //Kickstart the device so it doesnt hang on the first GetInfo command
                await CANDevice.KickstartDeviceComms();                
				di = await CANDevice.GetDeviceInformation();
                if (di != null && CANDevice.DeviceCount > 1)
                {
                    if (CANDevice.SwitchDevice(1) != null)
                    {
                        throw new Exception("Cannot switch to aux device");
                    }

                    await Task.Delay(25);
                    //Give AUX device a longer window to respond from a previous reset
                    int PrevTimeout = CANDevice.Timeout;
                    CANDevice.Timeout = 3500;
                    PCPDeviceInfo ddAux = await CANDevice.GetDeviceInformation();
                    CANDevice.Timeout = PrevTimeout;
                    //Make sure!
                    if (CANDevice.SwitchDevice(0) != null)
                    {
                        throw new Exception("Cannot switch back to main device");
                    }

                    // if not null that means its actually present, so add
                    if (ddAux != null)
                    {
                        di.FirmwareVersion[1] = ddAux.FirmwareVersion[1];
                        di.FPGAVersion[1] = ddAux.FPGAVersion[1];
                        di.CalibrationVersion[1] = ddAux.CalibrationVersion[1];
                        di.HasAux = true;
                    }
                    else
                    {
                        di.HasAux = false;
                    }
                }
			}

			return di;

		}

		protected Phaser_Types.ext GetExtension(byte b)
		{
			Phaser_Types.ext ext = Phaser_Types.ext.Main;
			switch ((char)b)
			{
				case 'X':
					ext = Phaser_Types.ext.Main;
					break;

				case 'F':
					ext = Phaser_Types.ext.FPGA; // 'F' primary FPGA
					break;

				case 'E':
					ext = Phaser_Types.ext.EEPROM; // 'E' primary EEPROM
					break;

                case 'D':
                    ext = Phaser_Types.ext.LDPC_Lead;
                    break;

				case 'd':
					ext = Phaser_Types.ext.LDPC_Follower;
					break;

            }
			return ext;
		}

		public async Task<bool> Program(Image image, bool doVerify, bool useSalsa, Action<int> progressAction, Action<string> progressMessageAction, bool isSetBootloaderMode, int location = 0, bool isParallax = false, bool reset = false)
		{
			bool ret = false;

			CANDevice.ProgressAction = progressAction;
			Phaser_Types.ext extension = GetExtension(image.Part);

			if (location != (int)CANDevice.DeviceIndex)
			{
				CANDevice.SwitchDevice(location);
			}

            if (extension == Phaser_Types.ext.LDPC_Lead || extension == Phaser_Types.ext.LDPC_Follower)
            {
                await CANDevice.ProgramStart(Phaser_Types.ext.Main);
                await Task.Delay(1500);
                await CANDevice.ProgramBoot(Phaser_Types.ext.Main);
            }

			if (isSetBootloaderMode)
			{

				// instead of get device ext, im going to pass in image.Part
				if (!await ProgramStart(extension))
				{
					throw new Exception(string.Format("Unable to enter bootloader mode on CAN device: {0}, extension: {1}", CANDevice.DeviceIndex, extension));
				}
			
                await CANDevice.ProgramBoot(Phaser_Types.ext.Main);
			}

            
			int retries = 3;

			CANDevice.DownloadLargeByteBlocks = true;

			// 10 Seconds... Allows us to program datasets longer than 1 MiB and not timeout. (NOTE:) this is for UMC vector
			int workingTimeout = CANDevice.Timeout;
			while (retries > 0 && !ret)
			{
				CANDevice.Timeout = 10000;
				if (await CANDevice.ProgramClear(extension, image.TotalSize))
				{
					CANDevice.Timeout = workingTimeout;

					Salsa20.SetupKey(Encoding.UTF8.GetBytes("SALSA20_KEY_PLACEHOLDER_32BYTES!"));
					Salsa20.SetupIV(Encoding.UTF8.GetBytes("IV_PLACE"));

					// Wait a few seconds because XMC forks off a timer and hangs for a couple of seconds to let the messages accumulate...
                    if (extension == Phaser_Types.ext.Main )
					{
						await Task.Delay(5000);
					}
                    
					int currentSegmentIndex = 1;
					int segmentCount = image.SegmentList.Count;
					foreach (var segment in image.SegmentList)
					{
						progressMessageAction?.Invoke(string.Format("Segment: {0} of {1}", currentSegmentIndex++, segmentCount));

						if (await CANDevice.SetMTA(extension, (int)segment.Address))
						{
							// copy the data so we dont alter the original bytes for verification
							var bytes = segment.Data.Clone() as byte[];

							if (useSalsa)
							{
								Salsa20.EncryptBytes(bytes, true);
							}

                            // NOTE: Because we need to add DownloadLargeByteBlocks toggling for the UMC VectorFollower,
							// UMC will diverge from Phaser, unless a new application is made.
							if (await CANDevice.Program(bytes, true, extension))
							{
								ret = true;
								continue;
							}

							retries--;
							ret = false;
							break;
						}

						retries = 0;
						ret = false;
						break;
					}

					if (ret)
					{
						if (!doVerify || await VerifyExtension(progressMessageAction, extension))
						{
							//we need to save a little bit of time in verifying / resetting the extension cards, as they will need to be reset after a new version.
							CANDevice.Timeout = 10000; 

                            if (!CALBootOff)
                            {
                                //exit bootloader mode, this will also reset the prog_good flag and reinitialize the application
                                if (extension == Phaser_Types.ext.LDPC_Lead || extension == Phaser_Types.ext.LDPC_Follower)
                                {
                                    //if success, ProgramExtension is never hit anymore
                                    ret = await VerifyExtension(progressMessageAction, Phaser_Types.ext.Main);
                                    if (ret)
                                    {
                                        await ResetExtension(progressMessageAction, Phaser_Types.ext.LDPC_Lead);
                                        await ResetExtension(progressMessageAction, Phaser_Types.ext.LDPC_Follower);
                                    }
                                }
                                else if (reset || (!isParallax || (CANDevice.DeviceInfo.Count > 1 && CANDevice.DeviceIndex == 0)))
                                {
                                    await CANDevice.ProgramReset(Phaser_Types.ext.LDPC_Lead);
                                    await CANDevice.ProgramReset(Phaser_Types.ext.LDPC_Follower);
                                    //Explicitly reset the XMC
                                    ret = await CANDevice.ProgramReset(extension);
                                    ProgramResetNeeded = false;
                                }
                            }
							if (ret)
							{
								continue;
							}

							break;
						}
						else
						{
							ret = false;
							retries--;
						}
					}
				}
				else // erasing the branch failed.
				{
					ret = false;
					break;
				}
			}

			// without leaving bootloader, this will program the fpga with a mandatory reinitialization
			if (extension == Phaser_Types.ext.LDPC_Lead || extension == Phaser_Types.ext.LDPC_Follower)
			{
				ret = await ResetExtension(progressMessageAction, Phaser_Types.ext.Main);
			}

			CANDevice.Timeout = workingTimeout;
			CANDevice.DownloadLargeByteBlocks = false;
			return ret;
		}

		public async Task<bool> ProgramFPGA(Image image, bool doVerify, bool useSalsa, Action<int> progressAction, Action<string> progressMessageAction, int location = 0)
		{
			bool ret = false;
			int newBlockSizeX = 0;
			int newBlockSizeY = 0;

			CANDevice.ProgressAction = progressAction;
            Phaser_Types.ext extension = GetExtension(image.Part);

			if (location != (int)CANDevice.DeviceIndex)
			{
				CANDevice.SwitchDevice(location);
			}

			// XMC bootloader should:  keep a set flag on erase (55ms blocking) and clear the flag on verify. (Runs a continuous CRC verify off of the FPGA) 
			if (await SetClearFPGAGoodFlag(true))
			{

                if (await ProgramStart(extension))
				{
                    CANDevice.DownloadLargeByteBlocks = true;
					// 10 Seconds... Allows us to program datasets longer than 1 MiB and not timeout.
					int currentTimeoutSetting = CANDevice.Timeout;
					CANDevice.Timeout = 10000;
					if (await CANDevice.ProgramClear((extension), image.TotalSize))
					{
						CANDevice.Timeout = currentTimeoutSetting;
						// ignore bitstream errors and try again 3 times, Phaser-719
						Salsa20.SetupKey(Encoding.UTF8.GetBytes("SALSA20_KEY_PLACEHOLDER_32BYTES!"));
						Salsa20.SetupIV(Encoding.UTF8.GetBytes("IV_PLACE"));
                        int retries = 3;
						

                        while (retries > 0 && !ret)
						{
							int currentSegmentIndex = 1;
							int segmentCount = image.SegmentList.Count;

							foreach (var segment in image.SegmentList)
							{
								progressMessageAction?.Invoke(string.Format("Segment: {0} of {1}", currentSegmentIndex++, segmentCount));
								var bytes = segment.Data.Clone() as byte[];

								///NOTE: New UMC FPGA and Main/LPC application Misalignment
								/// MTAFPGA and MTALPC are commands distinct to UMC FollowerVector FPGA bitstreams; not understood by LDPCFPGA or Main/LPC
								///	MTALPC does nothing on the UMC FollowerVector XMC
								/// Solution: Send both until older bitstreams and firmware are deprecated

								//Send MTALPC command (Not understoood by UMC Follower Vector), next send setMTA LDPCFPGA, retain flag
								bool MTAFPGASuccess =  await CANDevice.SetMTA(Phaser_Types.ext.LDPC_Lead_New, (int)segment.Address);
								bool useLegacySetMTA = !MTAFPGASuccess;							
								

								if(useLegacySetMTA)
								{
									MTAFPGASuccess = await CANDevice.SetMTA(Phaser_Types.ext.LDPC_FPGA, (int)segment.Address);
								}
								
								if (MTAFPGASuccess)
								{
									if (doVerify)
									{
										doVerify = false;
										//assume they are on the small block for now...
									}

                                    int blockSize = await CANDevice.TransferSize(segment.Data.Length);

                                    
									if (blockSize != 0)
									{
										// extract the high and low WORD for the X and Y size values
										newBlockSizeX = (int)(blockSize & 0xFFFF0000) >> 16;
										newBlockSizeY = blockSize & 0x0000FFFF;

										if (await CANDevice.ProgramBlocks(bytes, newBlockSizeX, newBlockSizeY, useSalsa, !useLegacySetMTA))
										{
											ret = true;
											continue;
										}
									}

									retries--;
									ret = false;
									break;
								}
								else
								{
									if (await CANDevice.SetMTA(extension, (int)segment.Address))
									{
										if (useSalsa)
										{
											Salsa20.EncryptBytes(bytes, true);
										}

										if (await CANDevice.Program(bytes, true))
										{
											ret = true;
											continue;
										}
										retries--;
										ret = false;
										break;
									}

									retries = 0;
									ret = false;
									break;
								}
							}


							if (ret)
							{
								if (doVerify)
								{
									ret = await CANDevice.Verify(image.Checksum);
								}

								if (ret)
								{
									// CALS THE XMC BOOTLOADER TO CLEAR THE FPGA "GOOD" FLAG REGARDLESS (this restarts the FPGA, clearing the ring buffers too)
									ret = await ProgramReset(false);
									if (ret)
									{
										continue;
									}

									break;
								}

								retries--;
								ret = false;
							}
						}

						// reenable the flag on clear, so that the image inside the xmc bootloader is not lost. CALs XMC bootloader again. 
						if (ret)
						{
							ret = await SetClearFPGAGoodFlag(false);
						}
					}
					else
					{
						ret = false;
					}

					CANDevice.Timeout = currentTimeoutSetting;
					CANDevice.DownloadLargeByteBlocks = false;

				}
			}

			return ret;
		}

		protected async Task<bool> SetClearCalibrationGoodFlag(bool set)
		{
			if (await CANDevice.SetMTA(Phaser_Types.ext.EEPROM, 8))
			{
				if (await CANDevice.Program(BitConverter.GetBytes(set ? 0xEFBE0000 : 0U), false))
				{
					//check the read back value
					int eepromFlag = await CANDevice.UploadInt(Phaser_Types.ext.EEPROM, 8);
					Console.WriteLine($"Calibration good flag readback: {eepromFlag}");
					return true;
				}
			}
			return false;
		}

		protected async Task<bool> SetClearFPGAGoodFlag(bool set)
		{

			if (await CANDevice.SetMTA(Phaser_Types.ext.EEPROM, 8))
			{
				if (await CANDevice.Program(BitConverter.GetBytes(set ? 0xADDE : 0U), false))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// This Mux function will validate an image after programming...  This checks the application
		/// vectors at the start of the Main/LPC Flash, all the way up to the EEPROM.
		/// </summary>
		/// <returns>Task&lt;bool&gt;.</returns>
		public async Task<bool> VerifyExtension(Action<string> progressMessageAction, Phaser_Types.ext extension)
		{
			//verify the current APPLICATION is valid by calling the XMC's async CRC funciton.
			bool ret = false;
			PCPDevice cp = (PCPDevice)CANDevice;

			//THIS IS NOW HANDLED IN PCPDEVICE - the process of checking the application and
			//initialization are handled there.

			int addr;
			bool val;

			switch (extension)
			{

				case Phaser_Types.ext.Main:
					addr = 134234112;
					break;

				case Phaser_Types.ext.EEPROM:
					addr = 16;
					break;

				case Phaser_Types.ext.LDPC_Lead:
				case Phaser_Types.ext.LDPC_Follower:
					addr = 12288;
					break;

				default:
					addr = 0;
					break;
			}

			val = await cp.SetMTA(extension, addr);
			if (val)
			{
				val = await cp.VerifyExtension(extension);
			}

			if (val)
			{
				ret = true;
				progressMessageAction.Invoke(string.Format("{0} validated", extension));
			}

			return ret;
		}


		public async Task<bool> ResetExtension(Action<string> progressMessageAction, Phaser_Types.ext extension)
		{
			bool ret = false;
			//THIS IS NOW HANDLED IN PCPDEVICE - the process of checking the application and
			//initialization are handled there.
			PCPDevice cp = (PCPDevice)CANDevice;

			if (await cp.ResetExtension(extension))
			{
				ret = true;
				progressMessageAction.Invoke(string.Format("{0} reset", extension));
			}

			return ret;
		}

		public async Task<bool> VerifyEeprom(Action<string> progressMessageAction)
		{
			//verify the current calibration is valid by calling the XMC's async CRC funciton.
			bool ret = false;

			// bootloader is required to exit the XMC application, clear flags, and return the EEPROM CRC and enter back into the application
			int workingTimeout = CANDevice.Timeout;

			// 10 second timeout while entering bootloader
			CANDevice.Timeout = 10000;

			//set the MTA to the start of the program, thus entering boot mode (application will be vectored to the bootloader at the next reset)
			if (!(await ProgramStart(Phaser_Types.ext.Main)))
			{
				throw new Exception(string.Format("Unable to enter bootloader mode on CAN device: {0}, extension: {1}", CANDevice.DeviceIndex, Phaser_Types.ext.Main));
			}

			CANDevice.Timeout = workingTimeout;

			// don't set the flag if we don't have a calboot file.
			// this is important as calboot is not present on parallaxes.
			if (CALBootOff || await SetClearCalibrationGoodFlag(true))
			{
				int retries = 3;
				while (retries > 0 && !ret)
				{
					PCPDevice cp = (PCPDevice)CANDevice;

					if (await CANDevice.SetMTA(Phaser_Types.ext.EEPROM, 0x10))
					{
						if (await cp.VerifyExtension(Phaser_Types.ext.EEPROM))
						{
							ret = true;
							progressMessageAction.Invoke("EEPROM validated");
							break;
						}
					}

					ret = false;
					retries--;
				}

				// set the executing flag again to get out of bootloader mode and retain EEPROM information
				if (CALBootOff != true && ret)
				{
					ret = await SetClearCalibrationGoodFlag(false);
				}
			}

			return ret;
		}

		public async Task<bool> ProgramEEProm(Image image, bool doVerify, bool useSalsa, Action<int> progressAction, Action<string> progressMessageAction, bool isSetBootloaderMode, bool validate = false, int location = 0, bool reset = false)
		{
			bool ret = false;

			CANDevice.ProgressAction = null;

			Phaser_Types.ext extension = GetExtension(image.Part);

			if (location != (int)CANDevice.DeviceIndex)
			{
				CANDevice.SwitchDevice(location);
			}

			// bootloader is required to clear the good flag. 10 second timeout while entering bootloader
			// this is important as calboot is not present on parallaxes.
			int workingTimeout = CANDevice.Timeout;
			CANDevice.Timeout = 10000;

			if (CALBootOff != true && !(await ProgramStart(Phaser_Types.ext.Main)))
			{
				throw new Exception(string.Format("Unable to enter bootloader mode on CAN device: {0}, extension: {1}", CANDevice.DeviceIndex, Phaser_Types.ext.Main));
			}

            await CANDevice.ProgramBoot(Phaser_Types.ext.Main);
			CANDevice.Timeout = workingTimeout;

			if (CALBootOff || await SetClearCalibrationGoodFlag(true))
			{
				int retries = 3;
				while (retries > 0 && !ret)
				{
					Salsa20.SetupKey(Encoding.UTF8.GetBytes("SALSA20_KEY_PLACEHOLDER_32BYTES!"));
					Salsa20.SetupIV(Encoding.UTF8.GetBytes("IV_PLACE"));
					int currentSegmentIndex = 1;
					int segmentCount = image.SegmentList.Count;

					CANDevice.DownloadLargeByteBlocks = true;
					var flash = image.Flash as EEPROM;

					progressMessageAction?.Invoke($"Processing {segmentCount} segments");
					foreach (var segment in image.SegmentList)
					{
						progressAction?.Invoke((int)Math.Round((float)currentSegmentIndex++ / segmentCount * 100.0f, 0));
						if (await CANDevice.SetMTA(extension, (int)(segment.Address / 4)))
						{
							var bytes = segment.Data.Clone() as byte[];

							if (useSalsa)
							{
								Salsa20.EncryptBytes(bytes, true);
							}

							if (await CANDevice.Program(bytes, false))
							{
								// can't verify the parallax... too slow to upload...
								if (validate && !flash.IsParallax)
								{
									byte[] upload = await CANDevice.Upload(extension, segment.Address / 4, (uint)(bytes.Length / 4), 4);

									if (upload != null)
									{
										if (!bytes.SequenceEqual(upload))
										{
											ret = false;
											retries--;
											progressMessageAction?.Invoke($"Data upload does not match what was downloaded! written: {bytes} uploaded: {upload}");
											break;
										}
										else
										{
											ret = true;
										}

									}
										
									// ignore upload error (XMC upload is throwing timeouts on some newer devices)
									continue;
								}
								else
								{
									ret = true;
									continue;
								}
							}

							retries--;
							ret = false;
							break;
						}

						retries = 0;
						ret = false;
						break;
					}

					CANDevice.DownloadLargeByteBlocks = false;
					if (ret)
					{
						//check here for CRC validation...
						if (!doVerify || await VerifyExtension(progressMessageAction, Phaser_Types.ext.EEPROM))
						{
							//exit bootloader mode with the CRC valid flag, reseting the bootloader with a valid
							//calibration file
							ret = true;
							progressMessageAction?.Invoke("Programming Complete!");
							break;

						}
						ret = false;
						retries--;
					}
				}

				// set the executing flag again to get out of bootloader mode and retain EEPROM information
				if (CALBootOff != true && ret)
				{
					ret = await SetClearCalibrationGoodFlag(false);

					if (reset)
					{
						ret = await VerifyExtension(progressMessageAction, Phaser_Types.ext.Main);

						if (ret)
						{
							await ResetExtension(progressMessageAction, Phaser_Types.ext.LDPC_Lead);
							await ResetExtension(progressMessageAction, Phaser_Types.ext.LDPC_Follower);
							await ResetExtension(progressMessageAction, Phaser_Types.ext.Main);
						}
						
					}
				}
			}

			return ret;
		}


		/// <summary>
		/// This application will upload anything the connected image.flash object tells it is in the flash
		/// </summary>
		/// <param name="image">Image.</param>
		/// <returns>Task&lt;bool&gt;.</returns>
		public async Task<bool> Upload(Image image)
		{
			return await image.Read(async (sector) =>
			{
				Segment segment = new Segment() { Address = sector.Address };
				Phaser_Types.ext extension = GetExtension(image.Part);
				var bytes = await CANDevice.Upload(extension, segment.Address, sector.Count, image.Flash.ElementSize);

				if (bytes != null)
				{
					segment.Data = bytes;
					image.AddSegment(segment);
				}
				else
				{
					throw new Exception("Upload bytes failed");
				}
			});
		}

		public async Task WaitForReboot()
		{
			// spin here until the device stops answering, then until it answers again

			bool stillAwake = true;
			bool keepPinging = true;
			int workingTimeout = CANDevice.Timeout;
			CANDevice.Timeout = 1000;

			while (keepPinging)
			{
				if (stillAwake)
				{
					// no getInfo, because if the phaser rebooted, the messageID's are changed.
					// we use a MTA to another processor instead, but we eat a good chunk of messages for this task...
					if (await CANDevice.SetMTA(Phaser_Types.ext.EEPROM, 0))
					{
						// if successful, wait a little bit for the device to reset...
						await Task.Delay(CANDevice.Timeout);
					}
					else
					{
						//this becomes false the minute disconnect happens...
						stillAwake = false;
					}
				}
				else
				{
					if (await CANDevice.SetMTA(Phaser_Types.ext.EEPROM, 0))
					{
						keepPinging = false;
					}
				}
			}

			CANDevice.Timeout = workingTimeout;
			return;
		}

		public async Task WaitForShutdown()
		{
			// spin here for a little bit until the device stops answering
			// it could be a messed up button press.

			bool stillAwake = true;
			int workingTimeout = CANDevice.Timeout;
			CANDevice.Timeout = 1000;
			CANDevice.SwitchDevice(0);
			while (true)
			{
				if (stillAwake)
				{
					// no getInfo, because if the phaser rebooted, the messageID's are changed
					if (await CANDevice.SetMTA(Phaser_Types.ext.EEPROM, 0))
					{
						//if successful, wait a little bit for the device to reset...
						await Task.Delay(CANDevice.Timeout);
					}
					else
					{
						//this becomes false the minute disconnect happens...
						break;
					}
				}
			}
			CANDevice.Timeout = workingTimeout;
			return;
		}

		public async Task WaitForStartup()
		{
			// spin here until the device answers again

			int workingTimeout = CANDevice.Timeout;
			CANDevice.Timeout = 1000;

			while (!await CANDevice.SetMTA(Phaser_Types.ext.EEPROM, 0))
			{ }

			CANDevice.Timeout = workingTimeout;
			return;
		}
        public Task<bool> PingDevice()
        {
            return CANDevice.SetMTA(Phaser_Types.ext.EEPROM, 0);
        }

		public async Task<bool> ResetFPGA()
		{
			bool res = await CANDevice.SetMTA(Phaser_Types.ext.EEPROM, 0);
			if(res)
			{
				res = await ProgramReset();
			}

			return res;
		}


		public Task<bool> ClearDTCs()
		{
			return CANDevice.ClearDTCs();
		}

		public Task<string> ReadandClearErrorLog(Action<int> progressAction)
		{
			return CANDevice.ReadandClearErrorLog(progressAction);
		}

		// this gets us from TransferLibrary -> APDevice's PDO Communications
		public Task<bool> ProgramDFU(byte[] zipBytes, string tempFilename, Action<int> progressCallback, Action<int> errorCallback, Action<int> commandCallback)
		{
			return CANDevice.StartDFU(zipBytes, tempFilename, progressCallback, errorCallback, commandCallback);
		}
	}
}
