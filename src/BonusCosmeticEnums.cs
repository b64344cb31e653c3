/*
 * Enumerations that describe bonus cosmetics: how their colour animates, which mesh they show, and
 * which body slot they attach to.
 */
namespace ItsThePolice
{
    /// <summary>
    /// How a bonus cosmetic changes its colour over time.
    /// </summary>
    public enum BonusCosmeticEffect
    {
        /// <summary>
        /// Normal is 0, the default value of the enum. Each later member counts up in declaration
        /// order, so inserting a member shifts the value of every one after it.
        /// </summary>
        Normal,
        HueCycle,
        Pulse,
        BlueLetterPulse
    }

    /// <summary>
    /// The kind of mesh a bonus cosmetic shows.
    /// </summary>
    public enum BonusCosmeticShape
    {
        /// <summary>
        /// Values run from 0 in declaration order; add new shapes at the end to keep existing
        /// numbers stable.
        /// </summary>
        FirefighterCoat,
        FireHelmet,
        FireCaptainHelmet,
        FireGoggles,
        FireRespirator,
        FireNeckerchief,
        OcpUniform,
        PatrolCap,
        CombatHelmet,
        MilitaryGlasses,
        NeckGaiter,
        DogTags,
        TrafficCone,
        BeerHelmet,
        RubberDuck,
        Ufo,
        PancakeStack,
        DiscoBall,
        Propeller,
        PirateTricorn,
        VikingHelmet,
        WizardHat,
        Crown,
        Banana,
        BunnyEars,
        CatEars,
        SharkFin,
        PizzaSlice,
        Antennae,
        PixelGlasses,
        HeartGlasses,
        StarGlasses,
        CyclopsVisor,
        SpiralGlasses,
        Monocle,
        ClownGlasses,
        Handlebar,
        LightningMustache,
        RainbowMustache,
        PirateBeard,
        CandyBeard,
        FlameMohawk,
        RadioactiveMedallion,
        BowTie,
        NativeNpc,
        RedUnicornFacewear,
        DfacShirt
    }

    /// <summary>
    /// Body slot a bonus cosmetic anchors to.
    /// </summary>
    public enum BonusCosmeticSlot
    {
        /// <summary>
        /// Several shapes can share one slot; which slot a shape uses is not set by this enum.
        /// </summary>
        Hat,
        Hair,
        Mustache,
        Beard,
        Neckwear,
        Clothing,
        Facewear
    }
}
