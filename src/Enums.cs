/*
 * Shared enumerations naming equipment slots, festive sets, garment kinds and byte-backed Region
 * labels; None is the first member of FestiveSet and Region.
 */
namespace UglyYuleSweaters
{
    enum Slot { Chest, Legs, Head }

    enum FestiveSet { None, UglyYule, Santa, Summer }

    enum Garment { SantaBelt, SantaLegs, FurCoat, Crop, Sweater, BeachTorso, BeachLegs, Plain }

    enum Region : byte
    {
        None, Base, Trim, Belt, Buckle, Boot, BootTrim, Rib, Hidden, Fill, Sleeve,
    }
}
