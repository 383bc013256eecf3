/*
 * Tests that drive the handshake and the model built from it through Rig. Rig sends each command
 * the CommandMapper produces and feeds a synthetic reply back, so assertions can read what was
 * sent, which events fired and the instrument's state afterwards. The handshake tests cover the
 * three-command sequence, a refused identification and a missing reply. The model tests call
 * GetInstrument and check the modules it builds from the configuration, the set temperature and
 * the measurement flags.
 */
using System;
using System.Linq;
using System.Threading;
using Brimerel.MIP.Platform.Common;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Instrument;
using Brimerel.MIP.Reader.AscentBase.Domain;
using Brimerel.MIP.Reader.AscentBase.Instrument.Serialization;
using Xunit;

namespace Brimerel.MIP.Reader.AscentBase.Instrument.Tests
{
    public class HandshakeAndModelTests
    {
        [Fact]
        public void HandshakeReadsIdentificationAndConfiguration()
        {
            var rig = new Rig();
            // Two filter pairs, firmware "3.12.7" and dispensers 1 and 2: the same setup
            // Rig.Connected uses, but without clearing the handshake event.
            rig.Connect(new[] { Rig.Pair(1, 355, 1, 460), Rig.Pair(2, 485, 2, 535) }, "3.12.7", 1, 2);

            // The third part of "3.12.7" is expected to be dropped, so Build stays 0 while major
            // and minor are 3 and 12.
            Assert.Equal((3u, 12u, 0u), (rig.Instrument.MajorVersion, rig.Instrument.MinorVersion, rig.Instrument.Build));
            Assert.Equal(new[] { 1, 2 }, rig.Instrument.FilterPairs.Select(p => p.ExcitationPosition));
            // The dispenser parameters come back in no guaranteed order, so they are sorted before
            // comparing.
            Assert.Equal(new uint[] { 1, 2 }, rig.Instrument.GetDispenserParameters().Select(d => d.Dispenser).OrderBy(d => d));
            // Each handshake step is sent only after the previous reply, and Name reduces every
            // raw command string to its command name.
            Assert.Equal(new[] { "GetDeviceIdentification", "SetConfiguration", "GetConfiguration" }, rig.Sent.Select(Name));
            // A successful handshake reports code 0 and an empty message, so the formatted event
            // ends in a space.
            Assert.Equal("handshake True 0 ", Assert.Single(rig.Events));
            Assert.True(rig.Instrument.TakingCommands);
            Assert.False(rig.Mapper.HandshakeInProgress);
        }

        [Fact]
        public void HandshakeEndsWithTheIdentificationError()
        {
            var rig = new Rig();
            // At first the queue Handshake returns holds only the identification command; later
            // steps come through NextCommands.
            var commands = rig.Mapper.Handshake();
            // ReturnCodes.ParameterRefused is expected to surface as code 12 in the handshake
            // event.
            rig.Answer(commands.Dequeue(), ReturnCodes.ParameterRefused);

            Assert.Equal($"handshake False 12 {ReturnCodes.GetReplyString(12)}", Assert.Single(rig.Events));
            Assert.False(rig.Instrument.TakingCommands);
            // After a failed identification, neither the returned queue nor NextCommands holds a
            // further step, so SetConfiguration is never sent.
            Assert.Empty(commands);
            Assert.Empty(rig.Mapper.NextCommands);
        }

        [Fact]
        public void HandshakeWithoutReplyTimesOutWithCode14()
        {
            var rig = new Rig();
            using (var ended = new ManualResetEventSlim())
            {
                rig.Instrument.HandshakeDoneEvent += (success, hasError, code, message) => ended.Set();
                ((InstrumentCommand)rig.Mapper.Handshake().Peek()).Send();

                // Together the two waits expect the timeout event after more than 9 seconds and
                // within about 14, so this test runs for at least 9 seconds.
                Assert.False(ended.Wait(9000));
                Assert.True(ended.Wait(5000));
            }
            Assert.Equal("handshake False 14 No response from the instrument", Assert.Single(rig.Events));
        }

        [Fact]
        public void PostHandshakeCommandsSendTheSetTemperatureInDegrees()
        {
            var rig = new Rig();
            // With no set temperature assigned, the single post-handshake command carries 0.0.
            Assert.Equal(0.0, SentTemperature(rig.Mapper.PostHandshakeCommands().Single()));
            rig.Instrument.IncubatorSetTemperature = 375;
            // The set temperature is held in tenths: 375 is sent as 37.5 degrees.
            Assert.Equal(37.5, SentTemperature(rig.Mapper.PostHandshakeCommands().Single()));
        }

        [Fact]
        public void StoredSetTemperatureIsUsedOnlyWhenNoneIsKnown()
        {
            var instrument = new Rig().Instrument;
            var stored = new Platform.Domain.Instrument { IncubatorSetTemperature = 300 };
            instrument.IncubatorSetTemperature = 200;
            // A known value of 200 wins over the stored record's 300.
            instrument.PostHandshakeModelUpdate(stored);
            Assert.Equal(200, instrument.IncubatorSetTemperature);

            // int.MinValue is the "none known" state here; with the stored record also at
            // int.MinValue there is nothing to take, so it stays.
            instrument.IncubatorSetTemperature = int.MinValue;
            instrument.PostHandshakeModelUpdate(new Platform.Domain.Instrument { IncubatorSetTemperature = int.MinValue });
            Assert.Equal(int.MinValue, instrument.IncubatorSetTemperature);

            // Once InstrumentFromDb is set, GetInstrument takes 300 from it and also writes it
            // back into the instrument's own property.
            instrument.InstrumentFromDb = stored;
            Assert.Equal(300, instrument.GetInstrument().IncubatorSetTemperature);
            Assert.Equal(300, instrument.IncubatorSetTemperature);
        }

        [Fact]
        public void ModelHasTransportIncubatorAndOneModulePerDispenser()
        {
            var rig = new Rig();
            // A null pair list becomes an empty one in Connect, so the model is built with
            // dispensers only.
            rig.Connect(null, "1.0", 1, 2);
            rig.Instrument.IncubatorSetTemperature = 370;

            var model = rig.Instrument.GetInstrument();

            // The modules are expected in this fixed order: transport, incubator, then one
            // dispenser module per configured dispenser.
            Assert.Equal(new[] { InstrumentModuleType.PlateTransportDevice, InstrumentModuleType.Incubator, InstrumentModuleType.Dispenser, InstrumentModuleType.Dispenser },
                model.InstrumentModules.Select(m => m.InstrumentModuleType));
            // Skip(2) passes over the transport and incubator; the dispenser modules are sorted
            // because their order is not fixed.
            Assert.Equal(new[] { 1, 2 }, model.InstrumentModules.Skip(2).Select(m => m.Dispenser).OrderBy(d => d));
            // CommProtocol is the string Rig returns from GetConnectionParameters, and
            // MajorVersion 1 comes from the firmware "1.0".
            Assert.Equal((370, "test connection", (short)1), (model.IncubatorSetTemperature, model.CommProtocol, model.MajorVersion));
        }

        [Fact]
        public void ModelIsNotBuiltWhileTheConfigurationIsLocked()
        {
            var instrument = new Rig().Instrument;
            instrument.SetConfigLock(true);
            // While the configuration is locked, GetInstrument returns null instead of a partial
            // model.
            Assert.Null(instrument.GetInstrument());
        }

        [Theory]
        [InlineData(InstrumentIdentification.SiLA_ID, 8)]
        [InlineData(InstrumentIdentification.FLUOROSKAN_FL_ID, 6)]
        public void FluorometricModuleLimitsEmissionSlotsOnRails(int typeId, int emissionSlots)
        {
            var instrument = new Rig().Instrument;
            instrument.Type = InstrumentIdentification.GetInstrumentType(typeId);
            instrument.Fluorometric = true;
            // Excitation position 0 with wavelength 0 makes an emission-only pair; the excitation
            // container is expected to list only position 2.
            instrument.AddFilterPair(0, 0, 7, 560, 1, 0, DateTime.Today);
            instrument.AddFilterPair(2, 485, 2, 535, 1, 1, DateTime.Today);

            var module = instrument.GetInstrument().InstrumentModules.Single(m => m.InstrumentModuleType == InstrumentModuleType.FilterModule);

            // A fluorometric module reports both fluorescence technology flags together.
            Assert.Equal(MeasurementTechnologyTypes.Fluorescence | MeasurementTechnologyTypes.FluorescenceExt, module.MeasurementTechnologyTypes);
            Assert.Equal(2, module.FilterPairContainers.Single().FilterPairs.Count);
            var excitation = module.FilterContainers.Single(c => c.Type == FilterContainerType.Excitation);
            var emission = module.FilterContainers.Single(c => c.Type == FilterContainerType.Emission);
            // The excitation container always has 8 slots, while the emission slot count follows
            // the instrument type from the inline data.
            Assert.Equal((8, emissionSlots), (excitation.NumSlots, emission.NumSlots));
            Assert.Equal(new[] { 2 }, excitation.Filters.Select(f => f.Position));
            // Emission filters keep the order the pairs were added in: 7, then 2.
            Assert.Equal(new[] { 7, 2 }, emission.Filters.Select(f => f.Position));
        }

        [Fact]
        public void LuminometricModuleHasOwnFiltersOnlyWithoutFluorometric()
        {
            var instrument = new Rig().Instrument;
            instrument.Type = InstrumentIdentification.GetInstrumentType(InstrumentIdentification.LUMINOSKAN_ID);
            instrument.Luminometric = true;
            instrument.AddFilterPair(1, 355, 3, 460, 5, 5, DateTime.Today);

            var model = instrument.GetInstrument();
            var module = model.InstrumentModules.Single(m => m.InstrumentModuleType == InstrumentModuleType.FilterModule);
            Assert.Equal(MeasurementMethods.Luminometric, module.MeasurementMethods);
            var pair = module.FilterPairContainers.Single().FilterPairs.Single();
            // In a luminometric-only model the pair's excitation position and small scaling factor
            // are reported as 0, while emission position 3 and the normal factor 5 are kept.
            Assert.Equal((0, 3, 5m, 0m), (pair.ExcitationPosition, pair.EmissionPosition, pair.ScalingFactorNormal, pair.ScalingFactorSmall));
            Assert.Equal(6, module.FilterContainers.Single().NumSlots);
            // ExtraSettings is built only when fluorometric measurement is also available.
            Assert.Null(model.ExtraSettings);

            instrument.Fluorometric = true;
            instrument.LuminoScalingFactor = 1.5f;
            model = instrument.GetInstrument();
            var modules = model.InstrumentModules.Where(m => m.InstrumentModuleType == InstrumentModuleType.FilterModule).ToList();
            // With both flags set there are two filter modules, and the second has no filter pairs
            // or containers of its own.
            Assert.Equal(2, modules.Count);
            Assert.Empty(modules[1].FilterPairContainers);
            Assert.Empty(modules[1].FilterContainers);
            // The instrument's LuminoScalingFactor is carried into ExtraSettings as
            // LuminoScalingFactory.
            Assert.Equal(1.5f, model.ExtraSettings.LuminoScalingFactory);
        }

        /// <summary>
        /// Takes the XML payload, deserializes it as a SiLAParameterSet and casts the single
        /// parameter's Item to double; Single throws unless there is exactly one parameter.
        /// </summary>
        private static double SentTemperature(IInstrumentCommand command) =>
            (double)Rig.Payload((InstrumentCommand)command).FromXml<SiLAParameterSet>().Parameter.Single().Item;

        private static string Name(string command)
        {
            // Only the command name is kept; the request id and the XML are discarded.
            AscentMessages.AscentMessageParser.ParseAscentCommandFromString(command, out var name, out _, out _);
            return name;
        }
    }
}
