/*
 * Plain data holders: Req pairs an item name with amounts, and FestiveItem gathers a festive
 * item's fields, with its recipe as an array of Req entries.
 */
namespace UglyYuleSweaters
{
    internal class Req
    {
        public string Item; 
        public int Amount;
        public int PerLevel;

        /// <summary>
        /// Callers may pass only item and amount, which leaves PerLevel at 0.
        /// </summary>
        public Req(string item, int amount, int perLevel = 0)
        {
            Item = item;
            Amount = amount;
            PerLevel = perLevel;
        }
    }

    internal class FestiveItem
    {
        public string PrefabName, BaseGroup, RecipeSource, DisplayName, Description;
        public FestivePattern Pattern;
        public Slot Slot;
        public bool IsSummer;
        public FestiveSet Set;
        public Req[] Recipe;
        public float ShadeStrength = 1f;
    }
}
