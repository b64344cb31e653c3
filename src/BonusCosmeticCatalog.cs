/*
 * Holds an immutable catalog of bonus cosmetic entries. Each entry pairs a stable integer ID with
 * a name, slot, ticket price, shape, effect, an optional NPC mesh name, an optional native
 * cosmetic ID and three colours. The static catalog builds its table once, when the class is first
 * used, through the E helpers; these turn a one-based offset into an ID and set the dark colour to
 * Black. Create then checks the count, ID order, names and prices, so a bad table fails when the
 * class loads rather than at lookup. Find relies on that check to map an ID straight to an array
 * index, and All hands out a copy so callers cannot reorder the shared table.
 */
using System;

namespace ItsThePolice
{
    /// <summary>
    /// RGB triple with readonly fields, so a colour cannot change after construction; its default
    /// value has all three channels at zero.
    /// </summary>
    public struct BonusCosmeticColor
    {
        public readonly float R;
        public readonly float G;
        public readonly float B;
        public BonusCosmeticColor(float r, float g, float b) { R = r; G = g; B = b; }
    }

    /// <summary>
    /// One catalog item. Every field is readonly and set once by the constructor, so the same entry
    /// object can be handed to many callers without copying.
    /// </summary>
    public sealed class BonusCosmeticEntry
    {
        public readonly int Id;
        public readonly int TicketPrice;
        public readonly int NativeCosmeticId;
        public readonly string Name;
        public readonly string NpcMeshName;
        public readonly BonusCosmeticSlot Slot;
        public readonly BonusCosmeticShape Shape;
        public readonly BonusCosmeticEffect Effect;
        public readonly BonusCosmeticColor BaseColor;
        public readonly BonusCosmeticColor AccentColor;
        public readonly BonusCosmeticColor DarkColor;
        /// <summary>
        /// Parameter order differs from field order: the colour passed as primary is stored as
        /// BaseColor. nativeCosmeticId is optional and stays 0 when omitted, which is how every
        /// entry in this catalog except the last two gets it.
        /// </summary>
        internal BonusCosmeticEntry(int id, string name, BonusCosmeticSlot slot, int price,
            BonusCosmeticShape shape, BonusCosmeticEffect effect, string npcMeshName,
            BonusCosmeticColor primary, BonusCosmeticColor accent, BonusCosmeticColor dark,
            int nativeCosmeticId = 0)
        {
            Id = id; Name = name; Slot = slot; TicketPrice = price;
            Shape = shape; Effect = effect; NpcMeshName = npcMeshName;
            BaseColor = primary; AccentColor = accent; DarkColor = dark;
            NativeCosmeticId = nativeCosmeticId;
        }
    }

    /// <summary>
    /// Static lookup table indexed by ID minus FirstId; after type initialization it holds no state
    /// that changes.
    /// </summary>
    public static class BonusCosmeticCatalog
    {
        /// <summary>
        /// IDs form one contiguous range from FirstId to LastId inclusive; Find and Create both
        /// depend on there being no gaps in it.
        /// </summary>
        public const int FirstId = 740101;
        /// <summary>
        /// Corresponds to offset 60. The two IDs after it, RedUnicornId and DfacShirtId, still fall
        /// inside FirstId..LastId, so IsBonusId and Find accept them.
        /// </summary>
        public const int PublishedLastId = 740160;
        public const int LastId = 740162;
        /// <summary>
        /// 740162 - 740101 + 1 = 62, which must equal the number of entries Create builds or
        /// loading fails.
        /// </summary>
        public const int Count = LastId - FirstId + 1;
        /// <summary>
        /// Equal to FirstId + 60, the ID produced by offset 61 in Create.
        /// </summary>
        public const int RedUnicornId = 740161;
        /// <summary>
        /// Equal to FirstId + 61, the ID produced by offset 62, the final entry.
        /// </summary>
        public const int DfacShirtId = 740162;
        public const string DfacFront = "DFAC";
        /// <summary>
        /// Builds a new array on every read, so a caller that edits the returned array does not
        /// change what later callers see.
        /// </summary>
        public static string[] DfacBack { get { return new string[] { "DISREGARD", "FEMALES", "ACQUIRE", "CURRENCY" }; } }
        /// <summary>
        /// These colour fields must stay above Items. Static initializers run in textual order and
        /// Create reads them, so moving Items first would leave them at their all-zero default when
        /// the entries are built.
        /// </summary>
        private static readonly BonusCosmeticColor Black = C(0.025f, 0.035f, 0.045f);
        private static readonly BonusCosmeticColor Gold = C(0.98f, 0.73f, 0.12f);
        private static readonly BonusCosmeticColor White = C(0.95f, 0.95f, 0.91f);
        private static readonly BonusCosmeticColor Ocp = C(0.34f, 0.37f, 0.23f);

        /// <summary>
        /// Built once during type initialization. If Create throws, the runtime wraps the error in
        /// a TypeInitializationException, and every later use of the class fails the same way.
        /// </summary>
        private static readonly BonusCosmeticEntry[] Items = Create();
        /// <summary>
        /// Array.Clone is a shallow copy: callers get their own array but share the same immutable
        /// entry objects.
        /// </summary>
        public static BonusCosmeticEntry[] All { get { return (BonusCosmeticEntry[])Items.Clone(); } }

        /// <summary>
        /// Inclusive on both ends, so 740101 and 740162 are bonus IDs while 740100 and 740163 are
        /// not.
        /// </summary>
        public static bool IsBonusId(int id)
        {
            return id >= FirstId && id <= LastId;
        }

        /// <summary>
        /// Returns null for any ID outside the range rather than throwing. For example, 740161
        /// gives index 60, the Red Unicorn entry. This is correct only because Create verified that
        /// items[i].Id equals FirstId + i.
        /// </summary>
        public static BonusCosmeticEntry Find(int id)
        {
            return IsBonusId(id) ? Items[id - FirstId] : null;
        }

        private static BonusCosmeticColor C(float r, float g, float b) { return new BonusCosmeticColor(r, g, b); }
        /// <summary>
        /// Shorthand for plain entries: Normal effect, no NPC mesh name and native cosmetic ID 0.
        /// </summary>
        private static BonusCosmeticEntry E(int offset, string name, BonusCosmeticSlot slot, int price,
            BonusCosmeticShape shape, BonusCosmeticColor primary, BonusCosmeticColor accent)
        {
            return E(offset, name, slot, price, shape, BonusCosmeticEffect.Normal, primary, accent, null, 0);
        }
        /// <summary>
        /// Offsets are one-based, so offset 1 yields FirstId (740101) and offset 62 yields LastId
        /// (740162). Every entry made here gets Black as its DarkColor, whatever colours are
        /// passed.
        /// </summary>
        private static BonusCosmeticEntry E(int offset, string name, BonusCosmeticSlot slot, int price,
            BonusCosmeticShape shape, BonusCosmeticEffect effect, BonusCosmeticColor primary,
            BonusCosmeticColor accent, string npcMeshName, int nativeCosmeticId = 0)
        {
            return new BonusCosmeticEntry(FirstId + offset - 1, name, slot, price,
                shape, effect, npcMeshName, primary, accent, Black, nativeCosmeticId);
        }

        private static BonusCosmeticEntry[] Create()
        {
            // Entries must stay in offset order with no skipped or repeated offset, because the
            // checks below compare each position to its ID. NativeNpc-shaped entries pass an NPC
            // mesh name as the ninth argument; all others pass null, either explicitly or through
            // the short overload.
            BonusCosmeticEntry[] items = new[] {
                E(1,"Firefighter Turnout Coat",BonusCosmeticSlot.Clothing,3,BonusCosmeticShape.FirefighterCoat,C(.13f,.16f,.13f),C(.96f,.92f,.17f)),
                E(2,"Firefighter Helmet",BonusCosmeticSlot.Hat,2,BonusCosmeticShape.FireHelmet,C(.92f,.72f,.05f),White),
                E(3,"Fire Captain Helmet",BonusCosmeticSlot.Hat,2,BonusCosmeticShape.FireCaptainHelmet,C(.85f,.035f,.025f),Gold),
                E(4,"Firefighter Safety Goggles",BonusCosmeticSlot.Facewear,1,BonusCosmeticShape.FireGoggles,C(.72f,.79f,.78f),C(.93f,.73f,.02f)),
                E(5,"Firefighter Respirator",BonusCosmeticSlot.Facewear,2,BonusCosmeticShape.FireRespirator,C(.18f,.22f,.2f),C(.92f,.78f,.12f)),
                E(6,"Firefighter Neckerchief",BonusCosmeticSlot.Neckwear,1,BonusCosmeticShape.FireNeckerchief,C(.76f,.025f,.02f),White),
                E(7,"US Military OCP Uniform",BonusCosmeticSlot.Clothing,3,BonusCosmeticShape.OcpUniform,Ocp,C(.64f,.58f,.4f)),
                E(8,"OCP Patrol Cap",BonusCosmeticSlot.Hat,2,BonusCosmeticShape.PatrolCap,Ocp,C(.59f,.55f,.37f)),
                E(9,"OCP Combat Helmet",BonusCosmeticSlot.Hat,2,BonusCosmeticShape.CombatHelmet,Ocp,C(.58f,.55f,.41f)),
                E(10,"Military Ballistic Glasses",BonusCosmeticSlot.Facewear,1,BonusCosmeticShape.MilitaryGlasses,C(.15f,.2f,.13f),C(.66f,.52f,.17f)),
                E(11,"OCP Neck Gaiter",BonusCosmeticSlot.Neckwear,1,BonusCosmeticShape.NeckGaiter,Ocp,C(.49f,.46f,.29f)),
                E(12,"Military Dog Tags",BonusCosmeticSlot.Neckwear,1,BonusCosmeticShape.DogTags,C(.72f,.76f,.76f),C(.37f,.4f,.41f)),
                E(13,"Traffic Cone Hat",BonusCosmeticSlot.Hat,1,BonusCosmeticShape.TrafficCone,C(1,.29f,.025f),White),
                E(14,"Party Beer Helmet",BonusCosmeticSlot.Hat,2,BonusCosmeticShape.BeerHelmet,C(.88f,.065f,.04f),Gold),
                E(15,"Rubber Duck Hat",BonusCosmeticSlot.Hat,1,BonusCosmeticShape.RubberDuck,C(1,.87f,.05f),C(1,.35f,.025f)),
                E(16,"Flying Saucer Hat",BonusCosmeticSlot.Hat,2,BonusCosmeticShape.Ufo,C(.42f,.61f,.68f),C(.14f,1,.48f)),
                E(17,"Pancake Stack Hat",BonusCosmeticSlot.Hat,1,BonusCosmeticShape.PancakeStack,C(.68f,.37f,.13f),C(1,.8f,.19f)),
                E(18,"Color Cycling Disco Ball",BonusCosmeticSlot.Hat,2,BonusCosmeticShape.DiscoBall,BonusCosmeticEffect.HueCycle,C(.63f,.76f,.84f),White,null,0),
                E(19,"Rainbow Propeller Cap",BonusCosmeticSlot.Hat,2,BonusCosmeticShape.Propeller,BonusCosmeticEffect.HueCycle,C(.83f,.03f,.65f),C(.05f,.94f,.8f),null,0),
                E(20,"Pirate Tricorn",BonusCosmeticSlot.Hat,2,BonusCosmeticShape.PirateTricorn,C(.1f,.06f,.035f),Gold),
                E(21,"Viking Horn Helmet",BonusCosmeticSlot.Hat,2,BonusCosmeticShape.VikingHelmet,C(.46f,.49f,.5f),C(.93f,.85f,.58f)),
                E(22,"Pulsing Wizard Hat",BonusCosmeticSlot.Hat,2,BonusCosmeticShape.WizardHat,BonusCosmeticEffect.Pulse,C(.28f,.06f,.53f),Gold,null,0),
                E(23,"Royal Crown",BonusCosmeticSlot.Hat,2,BonusCosmeticShape.Crown,Gold,C(.79f,.035f,.08f)),
                E(24,"Banana Peel Hat",BonusCosmeticSlot.Hat,1,BonusCosmeticShape.Banana,C(1,.9f,.1f),C(.49f,.24f,.04f)),
                E(25,"Bunny Ears",BonusCosmeticSlot.Hat,1,BonusCosmeticShape.BunnyEars,White,C(.99f,.38f,.55f)),
                E(26,"Cat Ears",BonusCosmeticSlot.Hat,1,BonusCosmeticShape.CatEars,C(.14f,.15f,.19f),C(.88f,.36f,.55f)),
                E(27,"Shark Fin Hat",BonusCosmeticSlot.Hat,1,BonusCosmeticShape.SharkFin,C(.3f,.53f,.65f),C(.83f,.87f,.88f)),
                E(28,"Pizza Slice Hat",BonusCosmeticSlot.Hat,1,BonusCosmeticShape.PizzaSlice,C(.93f,.69f,.11f),C(.79f,.035f,.02f)),
                E(29,"Pulsing Alien Antennae",BonusCosmeticSlot.Hat,2,BonusCosmeticShape.Antennae,BonusCosmeticEffect.Pulse,C(.15f,.79f,.36f),C(.74f,.15f,1f),null,0),
                E(30,"Pixel Deal Glasses",BonusCosmeticSlot.Facewear,1,BonusCosmeticShape.PixelGlasses,Black,White),
                E(31,"Heart Shaped Glasses",BonusCosmeticSlot.Facewear,1,BonusCosmeticShape.HeartGlasses,C(.96f,.06f,.35f),C(1,.67f,.75f)),
                E(32,"Pulsing Star Glasses",BonusCosmeticSlot.Facewear,2,BonusCosmeticShape.StarGlasses,BonusCosmeticEffect.Pulse,C(.83f,.09f,.64f),Gold,null,0),
                E(33,"Rainbow Cyclops Visor",BonusCosmeticSlot.Facewear,2,BonusCosmeticShape.CyclopsVisor,BonusCosmeticEffect.HueCycle,C(.14f,.8f,.94f),Black,null,0),
                E(34,"Hypnosis Spiral Glasses",BonusCosmeticSlot.Facewear,1,BonusCosmeticShape.SpiralGlasses,White,C(.11f,.025f,.19f)),
                E(35,"Fancy Monocle",BonusCosmeticSlot.Facewear,1,BonusCosmeticShape.Monocle,Gold,C(.33f,.61f,.65f)),
                E(36,"Clown Nose Glasses",BonusCosmeticSlot.Facewear,1,BonusCosmeticShape.ClownGlasses,C(.2f,.08f,.025f),C(.99f,.03f,.02f)),
                E(37,"Giant Handlebar Mustache",BonusCosmeticSlot.Mustache,1,BonusCosmeticShape.Handlebar,C(.15f,.065f,.025f),Gold),
                E(38,"Pulsing Lightning Mustache",BonusCosmeticSlot.Mustache,2,BonusCosmeticShape.LightningMustache,BonusCosmeticEffect.Pulse,Gold,C(1,.4f,.02f),null,0),
                E(39,"Rainbow Mustache",BonusCosmeticSlot.Mustache,2,BonusCosmeticShape.RainbowMustache,BonusCosmeticEffect.HueCycle,C(.75f,.03f,.49f),C(.13f,.91f,.78f),null,0),
                E(40,"Braided Pirate Beard",BonusCosmeticSlot.Beard,1,BonusCosmeticShape.PirateBeard,C(.12f,.045f,.015f),Gold),
                E(41,"Candy Stripe Beard",BonusCosmeticSlot.Beard,1,BonusCosmeticShape.CandyBeard,C(.83f,.025f,.05f),White),
                E(42,"Pulsing Flame Mohawk",BonusCosmeticSlot.Hair,2,BonusCosmeticShape.FlameMohawk,BonusCosmeticEffect.Pulse,C(.95f,.2f,.015f),Gold,null,0),
                E(43,"Pulsing Radioactive Medallion",BonusCosmeticSlot.Neckwear,2,BonusCosmeticShape.RadioactiveMedallion,BonusCosmeticEffect.Pulse,C(.18f,.86f,.16f),Black,null,0),
                E(44,"Oversized Bow Tie",BonusCosmeticSlot.Neckwear,1,BonusCosmeticShape.BowTie,C(.91f,.04f,.34f),Gold),
                E(45,"Neon Casino Security Cap",BonusCosmeticSlot.Hat,2,BonusCosmeticShape.NativeNpc,BonusCosmeticEffect.HueCycle,C(.67f,.08f,.91f),Gold,"SecurityHat"),
                E(46,"Pulsing Candy Cowboy Hat",BonusCosmeticSlot.Hat,2,BonusCosmeticShape.NativeNpc,BonusCosmeticEffect.Pulse,C(.95f,.13f,.37f),White,"Cowboy_2"),
                E(47,"Prismatic Casino Top Hat",BonusCosmeticSlot.Hat,2,BonusCosmeticShape.NativeNpc,BonusCosmeticEffect.HueCycle,C(.2f,.14f,.81f),Gold,"TopHat_1"),
                E(48,"Pulsing Emerald Beret",BonusCosmeticSlot.Hat,2,BonusCosmeticShape.NativeNpc,BonusCosmeticEffect.Pulse,C(.07f,.82f,.36f),Gold,"Beret_1"),
                E(49,"Rainbow Casino Boss Hair",BonusCosmeticSlot.Hair,2,BonusCosmeticShape.NativeNpc,BonusCosmeticEffect.HueCycle,C(.72f,.16f,.91f),White,"CasinoBoss_Hair"),
                E(50,"Pulsing Sketchy Cyan Hair",BonusCosmeticSlot.Hair,2,BonusCosmeticShape.NativeNpc,BonusCosmeticEffect.Pulse,C(.05f,.87f,.94f),White,"NPC_SketchyGuy_Hair"),
                E(51,"Disco Casino Hairstyle",BonusCosmeticSlot.Hair,2,BonusCosmeticShape.NativeNpc,BonusCosmeticEffect.HueCycle,C(.92f,.12f,.62f),Gold,"Hairstyle_9"),
                E(52,"Pulsing Golden Dandy Mustache",BonusCosmeticSlot.Mustache,2,BonusCosmeticShape.NativeNpc,BonusCosmeticEffect.Pulse,Gold,White,"Mustache_1"),
                E(53,"Prismatic Casino Mustache",BonusCosmeticSlot.Mustache,2,BonusCosmeticShape.NativeNpc,BonusCosmeticEffect.HueCycle,C(.23f,.78f,.85f),Gold,"Mustache_5"),
                E(54,"Rainbow Casino Beard",BonusCosmeticSlot.Beard,2,BonusCosmeticShape.NativeNpc,BonusCosmeticEffect.HueCycle,C(.94f,.1f,.36f),White,"beard_6"),
                E(55,"Pulsing Penthouse Glasses",BonusCosmeticSlot.Facewear,2,BonusCosmeticShape.NativeNpc,BonusCosmeticEffect.Pulse,C(.9f,.13f,.66f),White,"NPC_Floor3_Glasses"),
                E(56,"Pulsing Gemstone Monocle",BonusCosmeticSlot.Facewear,2,BonusCosmeticShape.NativeNpc,BonusCosmeticEffect.Pulse,C(.12f,.87f,.66f),Gold,"Monocle_1"),
                E(57,"NPC Moving Neon Fancy Glasses",BonusCosmeticSlot.Facewear,2,BonusCosmeticShape.NativeNpc,BonusCosmeticEffect.HueCycle,C(.16f,.89f,.96f),White,"Glasses_Fancy"),
                E(58,"NPC Moving Neon Cowboy Hat",BonusCosmeticSlot.Hat,2,BonusCosmeticShape.NativeNpc,BonusCosmeticEffect.HueCycle,C(.84f,.12f,.71f),Gold,"Cowboy_1"),
                E(59,"NPC Moving Neon Chain",BonusCosmeticSlot.Neckwear,2,BonusCosmeticShape.NativeNpc,BonusCosmeticEffect.HueCycle,C(.14f,.95f,.41f),Gold,"Jewelry_2"),
                E(60,"NPC Pulsing Neon Necklace",BonusCosmeticSlot.Neckwear,2,BonusCosmeticShape.NativeNpc,BonusCosmeticEffect.Pulse,C(.22f,.08f,.57f),C(.18f,.86f,.75f),"Jewelry_9"),
                E(61,"Red Unicorn Facewear",BonusCosmeticSlot.Facewear,2,BonusCosmeticShape.RedUnicornFacewear,BonusCosmeticEffect.Normal,C(.86f,.045f,.045f),C(.86f,.045f,.045f),null,86),
                E(62,"Light Blue DFAC Shirt",BonusCosmeticSlot.Clothing,3,BonusCosmeticShape.DfacShirt,BonusCosmeticEffect.BlueLetterPulse,C(.48f,.77f,.96f),Black,null,210)
            };
            // Catches entries added or removed without a matching change to LastId. The
            // InvalidOperationException thrown here surfaces wrapped in the type-initialization
            // failure.
            if (items.Length != Count)
                throw new InvalidOperationException("Bonus cosmetic catalog count changed.");
            for (int i = 0; i < items.Length; i++)
            {
                // Checks the ID at each position, a non-empty name and a ticket price from 1 to 3.
                // Slot, shape, effect, colours, mesh names and native IDs are not checked. For
                // example, an entry written with offset 5 but placed at index 5 gets Id 740105
                // where 740106 is expected, so loading fails.
                if (items[i].Id != FirstId + i || string.IsNullOrEmpty(items[i].Name) ||
                    items[i].TicketPrice < 1 || items[i].TicketPrice > 3)
                    throw new InvalidOperationException("Bonus cosmetic catalog contains an invalid stable entry.");
            }
            // Reached only when every entry has passed, so Find can index by ID minus FirstId
            // without searching.
            return items;
        }
    }
}
