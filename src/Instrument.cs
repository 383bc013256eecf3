/*
 * Holds a reader's configuration in memory (incubator, dispensers, filter pairs and luminescence
 * module data) and, in GetInstrument, turns it into a fresh Platform.Domain.Instrument model under
 * the configuration lock, with new Guids on each call. Connection state comes from SetConnected,
 * and SetHandshakeDone sets TakingCommands and raises the handshake event.
 * PostHandshakeModelUpdate stores the database model, whose incubator temperature replaces a local
 * value of int.MinValue. Completion codes above 1000 are reduced by 1000 before they reach the
 * base class, and commands and responses pass through unchanged apart from logging.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Domain.Resources;
using Brimerel.MIP.Platform.Instrument;
using Brimerel.MIP.Reader.AscentBase.Domain;

namespace Brimerel.MIP.Reader.AscentBase.Instrument
{
	public class Instrument : BaseInstrument
	{
		#region Fields

		/// <summary>
		/// Backs Connected and is written only by SetConnected, so a new instance reports false
		/// until that call.
		/// </summary>
		private bool _connected;
		private bool _errorDuringHandshake;

		#endregion

		/// <summary>
		/// Starts with an incubator temperature of 0, not int.MinValue, so the database fallback in
		/// GetInstrument and PostHandshakeModelUpdate applies only after something sets the
		/// temperature to int.MinValue.
		/// </summary>
		public Instrument(IInstrumentCommunication communication, ILog log) : base(communication, log)
		{
			Type = InstrumentIdentification.GetInstrumentType(InstrumentIdentification.SiLA_ID);
			IsTemperatureLoggingRequired = true;
			IncubatorSetTemperature = 0;
			// A ConcurrentBag lets AddDispenser add entries while GetInstrument enumerates a
			// ToList snapshot of the bag.
			DispenserParameters = new ConcurrentBag<IDispenserParameters>();
			AutoPrimeSetting = AutoPrimeVolume.Setting_1;

			Beam = BeamType.Beam_0;

			// Read once from the communication object here, then copied into every model that
			// GetInstrument builds.
			CommProtocol = communication.GetConnectionParameters();
		}

		#region Properties

		public AscentBase.Domain.InstrumentType InstrumentType { get; set; }

		public bool IsIncubatorInstalled { get; set; }

		public int IncubatorSetTemperature { get; set; }

		public override bool Connected => _connected;

		public string LuminoModuleSerialNumber { get; set; }

		public DateTime? LuminoModuleCalibrationDate { get; set; }

		public float? LuminoScalingFactor { get; set; }

		public DateTime? LumiSensOffsetCalibrationDate { get; set; }

		/// <summary>
		/// Exposes the live list rather than a copy, so changes made through it are visible to
		/// GetInstrument and RemoveFilterPair.
		/// </summary>
		public List<FilterPair> FilterPairs => _filterPairs;

		public ConcurrentBag<IDispenserParameters> DispenserParameters { get; set; }

		public AutoPrimeVolume AutoPrimeSetting { get; set; }

		public string CommProtocol { get; set; }

		/// <summary>
		/// Defaults to false; while false, GetInstrument adds no fluorometric filter module.
		/// </summary>
		protected bool IsFluorometricMeasurementAvailable { get; set; }

		/// <summary>
		/// Defaults to false; while false, GetInstrument adds no luminometric module or extra
		/// luminescence settings.
		/// </summary>
		protected bool IsLuminometricMeasurementAvailable { get; set; }

		#endregion

		#region BaseInstrument Members

		/// <summary>
		/// GetInstrument builds the static Domain instrument model
		/// </summary>
		public override Platform.Domain.Instrument GetInstrument()
		{
			// lock the configuration for at least 1 second for reading the operational
			// configuration during the creation of the static instrument model.
			if (!WaitConfigLock(1000))
			{
				// A null result means the lock was not obtained within 1000 ms, so callers must
				// treat null as no model.
				return null;
			}

			// Convert.ToInt16 throws if a version part falls outside the Int16 range, and then no
			// model is returned.
			var instrument = new Platform.Domain.Instrument
			{
				Id = Guid.NewGuid(),
				Name = Name,
				InstrumentType = Type,

				SerialNumber = SerialNumber,
				AutoPrimeSetting = AutoPrimeSetting,
				MajorVersion = Convert.ToInt16(MajorVersion),
				MinorVersion = Convert.ToInt16(MinorVersion),
				Build = Convert.ToInt16(Build),
				CommProtocol = CommProtocol
			};

			// The plate transport module is added in every model and always comes first in
			// InstrumentModules.
			var instrumentModule = new InstrumentModule
			{
				Id = Guid.NewGuid(),
				InstrumentModuleType = InstrumentModuleType.PlateTransportDevice
			};
			instrument.InstrumentModules.Add(instrumentModule);

			#region Incubator

			if (IsIncubatorInstalled)
			{
				instrumentModule = new InstrumentModule
				{
					Id = Guid.NewGuid(),
					InstrumentModuleType = InstrumentModuleType.Incubator
				};
				instrument.InstrumentModules.Add(instrumentModule);
				// A local int.MinValue means unset: with a database value of, say, 37, both the
				// model and this property become 37, and later calls reuse it. Otherwise the local
				// value is copied, even when it is int.MinValue.
				if (IncubatorSetTemperature == int.MinValue && InstrumentFromDb != null &&
					InstrumentFromDb.IncubatorSetTemperature != int.MinValue)
				{
					instrument.IncubatorSetTemperature = InstrumentFromDb.IncubatorSetTemperature;
					IncubatorSetTemperature = InstrumentFromDb.IncubatorSetTemperature;
				}
				else
				{
					instrument.IncubatorSetTemperature = IncubatorSetTemperature;
				}
			}

			#endregion Incubator

			#region Dispensers

			// Each bag entry becomes its own Dispenser module, with its unsigned values cast to
			// int; ConcurrentBag enumeration order is unspecified, so module order can differ
			// between calls.
			foreach (var param in DispenserParameters.ToList())
			{
				instrumentModule = new InstrumentModule
				{
					Id = Guid.NewGuid(),
					InstrumentModuleType = InstrumentModuleType.Dispenser,
					Dispenser = (int)param.Dispenser,
					Slope = (int)param.Slope,
					StartSpeed = (int)param.StartSpeed,
					TopSpeed = (int)param.TopSpeed,
					AspirateSpeed = (int)param.AspirateSpeed,
					CutOffSpeed = (int)param.CutOffSpeed,
					SyringeSize = (int)param.SyringeSize,
					TipType = (int)param.TipType,
					TipPosition = param.TipPosition,
					PullBackVolume = (int)param.PullBackVolume,
					WhenSet = param.WhenSet
				};
				instrument.InstrumentModules.Add(instrumentModule);
			}

			#endregion

			#region Fluoro filters

			if (IsFluorometricMeasurementAvailable)
			{
				instrumentModule = new InstrumentModule
				{
					Id = Guid.NewGuid(),
					InstrumentModuleType = InstrumentModuleType.FilterModule,
					Name = Platform_Domain.InstrumentModule_FluorometricFilterModule,
					MeasurementTechnologyTypes = MeasurementTechnologyTypes.Fluorescence | MeasurementTechnologyTypes.FluorescenceExt,
					MeasurementMethods = MeasurementMethods.Basic | MeasurementMethods.Extended //| Fluoroscan_FL doesn't support Kinetic Spectral scans
				};
				// The pair container and the excitation container always get 8 slots; only the
				// emission slot count depends on the instrument type.
				var filterPairContainer = new FilterPairContainer
				{
					Id = Guid.NewGuid(),
					Shape = FilterContainerShape.Railshape,
					NumSlots = 8
				};
				instrumentModule.FilterPairContainers.Add(filterPairContainer);

				// Turret may have max:8, Railshape trays may have max:6
				int fluoroTurretOrRailFilterLimit = 8;
				// For example, a FLUOROSKAN_FL or LUMINOSKAN type gets 6 emission slots, and every
				// other type keeps 8.
				if (Type.Id == InstrumentIdentification.FLUOROSKAN_FL_ID || Type.Id == InstrumentIdentification.LUMINOSKAN_ID)
				{
					fluoroTurretOrRailFilterLimit = 6;
				}

				var filterContainerEx = new FilterContainer
				{
					Id = Guid.NewGuid(),
					Type = FilterContainerType.Excitation,
					Shape = FilterContainerShape.Railshape,
					NumSlots = 8
				};
				instrumentModule.FilterContainers.Add(filterContainerEx);

				var filterContainerEm = new FilterContainer
				{
					Id = Guid.NewGuid(),
					Type = FilterContainerType.Emission,
					Shape = FilterContainerShape.Railshape,
					NumSlots = fluoroTurretOrRailFilterLimit // Rail holds up to 6 fluorescence filters and up to 8 luminescence filters. Turret holds up to 8 fluorescence filters and 0 luminescence filters
				};
				instrumentModule.FilterContainers.Add(filterContainerEm);

				// Each stored pair gives one model pair, one emission filter and at most one
				// excitation filter.
				foreach (var filterPair in FilterPairs.ToList())
				{
					var modelFilterPair = new FilterPair
					{
						Id = Guid.NewGuid(),
						ExcitationPosition = filterPair.ExcitationPosition,
						ExcitationWavelength = filterPair.ExcitationWavelength,
						EmissionPosition = filterPair.EmissionPosition,
						EmissionWavelength = filterPair.EmissionWavelength,
						ScalingFactorNormal = filterPair.ScalingFactorNormal,
						ScalingFactorSmall = filterPair.ScalingFactorSmall,
						Name = string.Empty,
						InstallationDate = filterPair.InstallationDate
					};
					filterPairContainer.FilterPairs.Add(modelFilterPair);

					var filterEx = new Platform.Domain.Filter()
					{
						Id = Guid.NewGuid(),
						Position = filterPair.ExcitationPosition,
						Wavelength = filterPair.ExcitationWavelength,
						InstallationDate = filterPair.InstallationDate
					};
					// Only add filter if it's not an empty position like 0-Empty
					if (filterEx.Position != 0 && filterEx.Wavelength != 0)
					{
						filterContainerEx.Filters.Add(filterEx);
					}

					var filterEm = new Platform.Domain.Filter()
					{
						Id = Guid.NewGuid(),
						Position = filterPair.EmissionPosition,
						Wavelength = filterPair.EmissionWavelength,
						InstallationDate = filterPair.InstallationDate
					};
					// Unlike excitation filters, emission filters are added without the zero
					// position and wavelength check.
					filterContainerEm.Filters.Add(filterEm);
				}

				// The module is attached only after its containers are filled.
				instrument.InstrumentModules.Add(instrumentModule);
			}

			#endregion

			#region Luminometric module

			// This block runs independently of the fluorometric block, so both modules can appear
			// in one model.
			if (IsLuminometricMeasurementAvailable)
			{
				instrumentModule = new InstrumentModule
				{
					Id = Guid.NewGuid(),
					InstrumentModuleType = InstrumentModuleType.FilterModule,
					Name = Platform_Domain.InstrumentModule_LumiSens,
					MeasurementTechnologyTypes = MeasurementTechnologyTypes.LuminescenceCounts,
					MeasurementMethods = MeasurementMethods.Luminometric,
					SerialNumber = LuminoModuleSerialNumber,
					CalibrationDate = LuminoModuleCalibrationDate,
				};
				// only add filter definitions from luminescence run to instrument config if fluorometric wasn't available
				if (!IsFluorometricMeasurementAvailable)
				{
					// Skipping this when the fluorometric module exists keeps the same FilterPairs
					// from being listed in two modules.
					var filterPairContainer = new FilterPairContainer
					{
						Id = Guid.NewGuid(),
						Shape = FilterContainerShape.Railshape,
						NumSlots = 8
					};
					instrumentModule.FilterPairContainers.Add(filterPairContainer);
					var filterContainerEm = new FilterContainer
					{
						Id = Guid.NewGuid(),
						Type = FilterContainerType.Emission,
						Shape = FilterContainerShape.Railshape,
						NumSlots = Type.Id == InstrumentIdentification.LUMINOSKAN_ID ? 6 : 8
					};
					instrumentModule.FilterContainers.Add(filterContainerEm);
					foreach (var filterPair in FilterPairs.ToList())
					{
						// Only emission data and the normal scaling factor carry over;
						// ScalingFactorSmall is set to 0.
						var modelFilterPair = new FilterPair
						{
							Id = Guid.NewGuid(),
							ExcitationPosition = 0, // may not remove as this property is necessary for devices that have this property filled in 'hardcoded' on startup
							ExcitationWavelength = 0, // may not remove as this property is necessary for devices that have this property filled in 'hardcoded' on startup
							EmissionPosition = filterPair.EmissionPosition,
							EmissionWavelength = filterPair.EmissionWavelength,
							ScalingFactorNormal = filterPair.ScalingFactorNormal,
							ScalingFactorSmall = 0,
							Name = string.Empty,
							InstallationDate = filterPair.InstallationDate
						};
						filterPairContainer.FilterPairs.Add(modelFilterPair);
						var filterEm = new Platform.Domain.Filter()
						{
							Id = Guid.NewGuid(),
							Position = filterPair.EmissionPosition,
							Wavelength = filterPair.EmissionWavelength,
							InstallationDate = filterPair.InstallationDate
						};
						filterContainerEm.Filters.Add(filterEm);
					}
				}
				instrument.InstrumentModules.Add(instrumentModule);

				// Extra settings are sent only when at least one of the two values is present, and
				// each field is set only if its value is non-null.
				if (LuminoScalingFactor != null || LumiSensOffsetCalibrationDate != null)
				{
					var extraSettings = new ExtraInstrumentSettings();
					if (LuminoScalingFactor != null)
					{
						extraSettings.LuminoScalingFactory = (float)LuminoScalingFactor;
					}
					if (LumiSensOffsetCalibrationDate != null)
					{
						extraSettings.LuminoAlignmentDate = (DateTime)LumiSensOffsetCalibrationDate;
					}
					instrument.UpdateExtraSettings(extraSettings);
				}
			}

			#endregion

			return instrument;
		}

		/// <summary>
		/// Appends without a duplicate check: two pairs with the same positions are both kept, and
		/// each shows up in GetInstrument.
		/// </summary>
		public void AddFilterPair(int exPosition, int exWavelength, int emPosition, int emWavelength, decimal scalingFactorNormal, decimal scalingFactorSmall, DateTime installationDate)
		{
			var filterPair = new FilterPair
			{
				InstallationDate = installationDate,
				ExcitationPosition = exPosition,
				ExcitationWavelength = exWavelength,
				EmissionPosition = emPosition,
				EmissionWavelength = emWavelength,
				ScalingFactorNormal = scalingFactorNormal,
				ScalingFactorSmall = scalingFactorSmall
			};
			_filterPairs.Add(filterPair);
		}

		public void RemoveFilterPair(int exPosition, int emPosition)
		{
			// First throws InvalidOperationException when no pair matches both positions; with
			// duplicates, only the first match is removed.
			var filterPair = _filterPairs.First(x => x.ExcitationPosition == exPosition && x.EmissionPosition == emPosition);
			_filterPairs.Remove(filterPair);
		}


		public void ClearFilterPairs()
		{
			_filterPairs.Clear();
		}

		/// <summary>
		/// TakingCommands follows success alone, so hasError and errorCode reach listeners only
		/// through the fired event.
		/// </summary>
		public override void SetHandshakeDone(bool success = true, bool hasError = false, int errorCode = 0, string errorMessage = null)
		{
			WriteToLog(">>", $"Instrument.SetHandshakeDone(success={success}, hasError={hasError})", SerialNumber);
			TakingCommands = success;

			FireHandshakeDoneEvent(success, hasError, errorCode, errorMessage);
		}


		/// <summary>
		/// Applies the same int.MinValue rule as GetInstrument and always reports success.
		/// </summary>
		public override bool PostHandshakeModelUpdate(Platform.Domain.Instrument instrumentFromDb)
		{
			InstrumentFromDb = instrumentFromDb;
			if (IncubatorSetTemperature == int.MinValue && InstrumentFromDb != null &&
				InstrumentFromDb.IncubatorSetTemperature != int.MinValue)
			{
				IncubatorSetTemperature = InstrumentFromDb.IncubatorSetTemperature;
			}
			return true;
		}

		/// <summary>
		/// The reply text depends only on errorCode; isError, isWarning and prefix do not change
		/// the result.
		/// </summary>
		public override string GetErrorMessage(int errorCode, bool isError, bool isWarning, bool prefix = true)
		{
			return ReturnCodes.GetReplyString(errorCode);
		}

		public override void InstrumentAsyncProcedureeProgress(InstrumentAsyncProcedures procedure, bool isError, int completionStatusCode)
		{
			// The code is normalized before the base class sees it; for example, 1012 becomes 12.
			base.InstrumentAsyncProcedureeProgress(procedure, isError, ConvertCustomErrorCodeToInstrumentErrorCode(completionStatusCode));
		}

		public override void InstrumentAsyncProcedureDone(InstrumentAsyncProcedures procedure, bool isError, int completionStatusCode, string errorMessage, IList<ReportData> reportDatas = null)
		{
			base.InstrumentAsyncProcedureDone(procedure, isError, ConvertCustomErrorCodeToInstrumentErrorCode(completionStatusCode), errorMessage, reportDatas);
		}

		/// <summary>
		/// Only writes a log entry and returns true; no command goes to the instrument.
		/// </summary>
		public override bool Abort()
		{
			WriteToLog(">>", "Instrument.Abort", SerialNumber);

			return true;
		}

		/// <summary>
		/// Both flags are overwritten together, so a call with default arguments also clears the
		/// handshake error flag.
		/// </summary>
		public void SetConnected(bool connected = true, bool errorDuringHandshake = false)
		{
			_connected = connected;
			_errorDuringHandshake = errorDuringHandshake;
		}

		public override IEnumerable<IDispenserParameters> GetDispenserParameters()
		{
			// Returns the bag itself, not a copy; a reference taken here keeps the old entries
			// after ClearDispensers.
			return DispenserParameters;
		}

		public void AddDispenser(uint dispenser)
		{
			// Repeated calls for the same number add duplicate entries, and each becomes a
			// separate Dispenser module in GetInstrument.
			var dispenserParameter = new DispenserParameters(dispenser, 0, 0, 0, 0, 0, 1000, 40, InstrumentTipPosition.Standard, 0, DateTime.Now);
			DispenserParameters.Add(dispenserParameter);
		}

		public void ClearDispensers()
		{
			// Replaces the bag instead of emptying it, so enumerations already running over the
			// old bag are not affected.
			DispenserParameters = new ConcurrentBag<IDispenserParameters>();
		}

		public override bool IsDispenserInstalled(uint dispenser)
		{
			// True if any entry, including a duplicate, carries this dispenser number.
			return DispenserParameters.Any(s => s.Dispenser == dispenser);
		}

		public override IEnumerable<uint> GetPrimedDispensers()
		{
			throw new NotImplementedException("Not keeping track of primed dispensers.");
		}

		/// <summary>
		/// blindly sends a command registered with the protocol manager without acknowledgement
		/// </summary>
		/// <param name="command">command to be sent (usually in SiLA format)</param>
		public override void SendCommand(string command)
		{
			// The send comes first: if it throws, the command is neither logged nor announced
			// through the event.
			Communication.SendCommand(command);
			WriteToLog("->", command);
			FireSentCommandEvent(command);
		}

		protected override List<string> HandleResponse(string response)
		{
			WriteToLog("<-", response);
			// The response is not split or parsed; it becomes a single-item list.
			return new List<string>() { response };
		}

		#endregion

		#region Members

		#region Filters

		/// <summary>
		/// Shared by AddFilterPair, RemoveFilterPair, ClearFilterPairs, FilterPairs and
		/// GetInstrument.
		/// </summary>
		private List<FilterPair> _filterPairs = new List<FilterPair>();

		#endregion Filters

		#endregion Members

		/// <summary>
		/// For example, 1005 becomes 5, while 1000 and 7 pass through unchanged because only values
		/// strictly above 1000 are shifted.
		/// </summary>
		private int ConvertCustomErrorCodeToInstrumentErrorCode(int customErrorCode)
		{
			if (customErrorCode > 1000)
			{
				return customErrorCode - 1000;
			}

			return customErrorCode;
		}

	}
}
