/*
 * Holds three numeric settings as public static fields that any code can change.
 */
namespace App.Archive
{
    public static class TuningConstants
    {
        public static double BaseRate = 1;
        public static double BurstLimit = 20;
        public static double GrowthFactor = 2;
    }
}
