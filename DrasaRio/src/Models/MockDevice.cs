/*
 * Implements Shiny's IPeripheral with a fixed advertised name so that code expecting a peripheral
 * can hold this object without a real radio behind it. Name is the one member that returns data.
 * Every other property and method throws NotImplementedException, so callers may read Name but
 * must not connect, query, read, write or subscribe through it.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using Shiny.BluetoothLE;

namespace DrasaRio.Models
{
	public class MockDevice : IPeripheral
	{
		/// <summary>
		/// Reads always return the same constant. Assignments are accepted and discarded, so a
		/// later read never reflects a set.
		/// </summary>
		public string Name { get => "GM TPMS_MOCK"; set { } }

		/// <summary>
		/// Reading Uuid, Mtu or Status raises an exception, so any list or binding that displays
		/// these for a device cannot show this one.
		/// </summary>
		public string Uuid => throw new NotImplementedException();

		public int Mtu => throw new NotImplementedException();

		public ConnectionState Status => throw new NotImplementedException();

		/// <summary>
		/// Connection-failure, status and service-change streams are not available here; a caller
		/// that subscribes gets the exception at the call, not through OnError.
		/// </summary>
		public IObservable<BleException> WhenConnectionFailed()
		{
			throw new NotImplementedException();
		}

		public void CancelConnection()
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// All GATT lookups (services, characteristics, descriptors) throw before any observable
		/// exists, so no discovery chain can start from this device.
		/// </summary>
		public IObservable<BleCharacteristicInfo> GetCharacteristic(string serviceUuid, string characteristicUuid)
		{
			throw new NotImplementedException();
		}

		public IObservable<IReadOnlyList<BleCharacteristicInfo>> GetCharacteristics(string serviceUuid)
		{
			throw new NotImplementedException();
		}

		public IObservable<BleDescriptorInfo> GetDescriptor(string serviceUuid, string characteristicUuid, string descriptorUuid)
		{
			throw new NotImplementedException();
		}

		public IObservable<IReadOnlyList<BleDescriptorInfo>> GetDescriptors(string serviceUuid, string characteristicUuid)
		{
			throw new NotImplementedException();
		}

		public IObservable<BleServiceInfo> GetService(string serviceUuid)
		{
			throw new NotImplementedException();
		}

		public IObservable<IReadOnlyList<BleServiceInfo>> GetServices()
		{
			throw new NotImplementedException();
		}

		public IObservable<BleCharacteristicResult> NotifyCharacteristic(string serviceUuid, string characteristicUuid, bool useIndicationsIfAvailable = true)
		{
			throw new NotImplementedException();
		}

		public IObservable<BleCharacteristicResult> ReadCharacteristic(string serviceUuid, string characteristicUuid)
		{
			throw new NotImplementedException();
		}

		public IObservable<BleDescriptorResult> ReadDescriptor(string serviceUuid, string characteristicUuid, string descriptorUuid)
		{
			throw new NotImplementedException();
		}

		public IObservable<int> ReadRssi()
		{
			throw new NotImplementedException();
		}

		public IObservable<Unit> WhenServicesChanged()
		{
			throw new NotImplementedException();
		}

		public IObservable<BleCharacteristicInfo> WhenCharacteristicSubscriptionChanged(string serviceUuid, string characteristicUuid)
		{
			throw new NotImplementedException();
		}

		public IObservable<ConnectionState> WhenStatusChanged()
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Writes are refused at the call, so any command path that reaches this device ends here.
		/// </summary>
		public IObservable<BleCharacteristicResult> WriteCharacteristic(string serviceUuid, string characteristicUuid, byte[] data, bool withResponse = true)
		{
			throw new NotImplementedException();
		}

		public IObservable<BleDescriptorResult> WriteDescriptor(string serviceUuid, string characteristicUuid, string descriptorUuid, byte[] data)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Connect throws as well, so the device cannot be opened with any ConnectionConfig.
		/// </summary>
		public void Connect(ConnectionConfig config)
		{
			throw new NotImplementedException();
		}
	}
}
