/*
 * Drives the timed set bonuses through the Host clock: it sets a day and a time of day, equips
 * items and runs frames, then checks which effects are active. Day sets start once per day and end
 * at dusk or when their minutes run out. The Santa set runs only at night, with one start per
 * night that still counts after midnight. Mixing sets, or turning either bonus option off, stops
 * the tick from adding effects.
 */
using Xunit;

namespace UglyYuleSweaters.Tests
{
    public class SetBonusTests
    {
        /// <summary>
        /// Full three-piece sets used by several tests: the ugly Yule set and the Santa set.
        /// </summary>
        private static readonly string[] UglyYule = { "YD_UglySweaterReindeer", "YD_FestivePantsTartan", "YD_KnittedYuleHat" };
        private static readonly string[] Santa = { "YD_SantaCoat", "YD_SantaTrousers", "YD_SantaHat" };

        [Theory]
        [InlineData("YD_UglySweaterSnowflake", "YD_FestivePantsCandyCane", "YD_KnittedYuleHat", "Holiday Cheer")]
        [InlineData("YD_SummerShirtKoala", "YD_SummerBoardiesBondiSanta", "YD_SummerStrawHat", "Slip, Slop, Slap")]
        public void FullSetByDay_GetsItsEffectForTheConfiguredMinutes(string chest, string legs, string hat, string effect)
        {
            // Five minutes is 300 s.
            using var host = new Host("[2 - Set Bonuses]\nDaytime Set Bonus Minutes = 5\n");
            host.At(1, 0.3f);
            host.Wear(chest, legs, hat);
            host.Frames(1);
            Assert.Equal(new[] { effect }, host.Effects);
            Assert.Contains($"[TopLeft] {effect}: 5 minutes\n", host.Log);
            // The effect must still be on after 300 frames in all, and gone after the 301st.
            host.Frames(299);
            Assert.Equal(new[] { effect }, host.Effects);
            host.Frames(1);
            Assert.Empty(host.Effects);
        }

        [Fact]
        public void DaySet_StartsOncePerDay_AndEndsAtDusk()
        {
            using var host = new Host();
            host.At(1, 0.5f);
            host.Wear(UglyYule);
            host.Frames(1);
            // Taking the hat off ends the effect.
            host.World.Player.UnequipItem(host.Data("YD_KnittedYuleHat"));
            host.Frames(1);
            Assert.Empty(host.Effects);
            // Putting the set back on the same day starts nothing.
            host.Wear(UglyYule);
            host.Frames(5);
            Assert.Empty(host.Effects);

            // Late on day 2 the effect can start again, because it is a new day.
            host.At(2, 0.84f);
            host.Frames(1);
            Assert.Equal(new[] { "Holiday Cheer" }, host.Effects);
            // It is gone 18 frames later, far short of a ten-minute run, so dusk ended it.
            host.Frames(18);
            Assert.Empty(host.Effects);
        }

        [Fact]
        public void SantaSet_RunsByNight_WithOneLockAcrossMidnight()
        {
            using var host = new Host();
            // Midday: the Santa set gives nothing by day.
            host.At(1, 0.5f);
            host.Wear(Santa);
            host.Frames(1);
            Assert.Empty(host.Effects);

            host.At(1, 0.9f);
            host.Frames(1);
            var sleigh = Assert.Single(host.World.Player.GetSEMan().GetStatusEffects());
            Assert.Equal(("Sleigh Ready", 100f), (sleigh.m_name, ((SE_Stats)sleigh).m_addMaxCarryWeight));
            Assert.Contains("[TopLeft] Sleigh Ready: 9 minutes, or until dawn", host.Log);
            // Taking the trousers off ends the effect and uses up this night's start.
            host.World.Player.UnequipItem(host.Data("YD_SantaTrousers"));
            host.Frames(1);
            Assert.Empty(host.Effects);

            // The early hours of day 2 are the same night.
            host.At(2, 0.05f);
            host.Wear(Santa);
            host.Frames(1);
            Assert.Empty(host.Effects);

            host.At(2, 0.9f);
            host.Frames(1);
            Assert.Equal(new[] { "Sleigh Ready" }, host.Effects);
            host.At(3, 0.2f);
            host.Frames(1);
            Assert.Empty(host.Effects);
        }

        [Fact]
        public void MixingTwoSets_RemovesTheEffect()
        {
            using var host = new Host();
            host.At(1, 0.5f);
            host.Wear(UglyYule);
            host.Frames(1);
            // The Santa hat takes the hat slot, so no full set is worn.
            host.Wear("YD_SantaHat");
            host.Frames(1);
            Assert.Empty(host.Effects);
        }

        [Theory]
        [InlineData("Timed Set Bonuses")]
        [InlineData("Full Set Bonuses")]
        public void WithAnOptionOff_TickAddsAndRemovesNothing(string option)
        {
            using var host = new Host($"[2 - Set Bonuses]\n{option} = false\n");
            host.At(1, 0.5f);
            host.Wear(UglyYule);
            host.Frames(1);
            Assert.Empty(host.Effects);
            // An effect added by hand must survive the tick, so with the option off the tick
            // removes nothing.
            host.World.Player.GetSEMan().AddStatusEffect(FestiveItems.SetEffect(FestiveSet.Santa));
            host.Frames(1);
            Assert.Equal(new[] { "Sleigh Ready" }, host.Effects);
        }
    }
}
