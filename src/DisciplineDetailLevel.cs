/*
 * Declares a three-value enum; Unstructured is zero and the default value.
 */
namespace SchiesssportManagerW
{
    public enum DisciplineDetailLevel { Unstructured, NumericScoring, FullyModeled }
}
