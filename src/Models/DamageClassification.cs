/*
 * Pairs a predicted AvocadoDamageType with the confidence score of that prediction.
 */
namespace ZENVIRIX.MAUIMobile.Models
{
    public class DamageClassification
    {
        public AvocadoDamageType PredictedType { get; set; }
        public float Confidence { get; set; }
    }
}
