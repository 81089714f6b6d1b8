/*
 * Carries one yes-or-no answer about whether any measurements exist.
 */
namespace TerProAdmModule.ApiModels
{
    public class AnyMeasurementsExist
    {
        public AnyMeasurementsExist()
        {
        }

        public bool Exists { get; set; }
    }
}
