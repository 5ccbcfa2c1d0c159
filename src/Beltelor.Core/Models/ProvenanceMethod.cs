namespace Beltelor.Core.Models
{
    /// <summary>How a joint mapping was established (labels in ProvenanceLabels).</summary>
    public enum ProvenanceMethod
    {
        /// <summary>
        /// No explicit values, so inserting a member renumbers every member after it.
        /// </summary>
        EmpiricalCalibration,
        ConventionTranscription,
        TwoUrdfDerivation,
        HandAuthored,
        VendorSimulatorVerification
    }
}
