/*
 * Public list of pattern names, with None placed last instead of first.
 */
namespace UglyYuleSweaters
{
    public enum FestivePattern
    {
        Snowflake, Tannenbaum, CandyCane, Tartan, Snowman, Reindeer, BondiSanta, Koala,
        Boardies, SantaCoat, SantaTrousers,
        None,
    }
}
