/*
 * Keeps the layout handed to SetLayout and answers each step request with nothing: CreateInitStep
 * gives an empty list and every other Create method gives null, whatever arguments are passed.
 */
using System.Collections.Generic;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Instrument;

namespace Brimerel.MIP.Reader.AscentBase.Instrument
{
    public class ExecutableStepCreator : ExecutableStepCreatorBase
    {
        private LayoutData _layoutData;

        /// <summary>
        /// Stores the reference as given, including null; a later call replaces the earlier layout.
        /// </summary>
        public override void SetLayout(LayoutData plateData)
        {
            _layoutData = plateData;
        }

        /// <summary>
        /// Returns a new empty list rather than null, so a caller can enumerate the init steps
        /// without a null check.
        /// </summary>
        public override IEnumerable<IExecutableStep> CreateInitStep(uint defaultTimer, bool useOpticalResponseCorrection = false, bool isIncubatorInstalled = true, bool isGasInstalled = false)
        {
            return new List<IExecutableStep>();
        }

        /// <summary>
        /// Returns null for any arguments, so callers get no finalization step.
        /// </summary>
        public override IExecutableStep CreateProtocolFinalizationStep(uint defaultTimer, bool isIncubatorInstalled = true, bool isGasInstalled = false)
        {
            return null;
        }

        public override IExecutableStep CreatePlateInStep(uint defaultTimer, bool checkPlateInserted = false)
        {
            return null;
        }

        public override IExecutableStep CreatePlateOutStep(uint defaultTimer)
        {
            return null;
        }

        /// <summary>
        /// Returns null for every domain step and iteration.
        /// </summary>
        public override IExecutableStep CreateExecutableStep(IProtocolStep domainStep, uint defaultTimer, uint currentIteration = 0)
        {
            return null;
        }

        public override IExecutableStep CreateExecutableLoopStep(IProtocolStep measurementStep, uint defaultTimer, IProtocolStep kineticLoopStep = null, IProtocolStep wellLoopStep = null, IEnumerable<IProtocolStep> dispenseSteps = null)
        {
            return null;
        }
    }
}
