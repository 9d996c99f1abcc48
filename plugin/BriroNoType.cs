/*
 * Defines the enums and the one converter interface shared by the plugin's grading tools. These
 * cover element kinds, zone and pond options, slope constraint modes, save targets, property
 * formats and upgrade results. Members shown in the UI carry a Display attribute whose Name is a
 * resource key resolved through the Strings class, and ToolType members add a plural key. ToolType
 * and ElementCategoryTypeUI list mostly the same kinds under different numbers, so a value of one
 * cannot be cast to the other by number.
 */
namespace Autodesk.Civil.Brirono
{
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.Windows.Forms;

    /// <summary>
    /// Each member is its own bit, so both set is SlopeConstraint | SkipObjectives = 0x3. A test
    /// for one of them needs (value &amp; SkipObjectives) != 0 or HasFlag.
    /// </summary>
    [Flags]
    public enum ZoneUpgradeItems
    {
        SlopeConstraint = 0x1,
        SkipObjectives = 0x2
    }

    /// <summary>
    /// Numbering starts at 4, so default(ZoneType) is 0 and names no member. GradingLimit here is
    /// 4, which is unrelated to ElementCategoryTypeUI.GradingLimit at 1000.
    /// </summary>
    public enum ZoneType
    {
        GradingLimit = 4,
        NoMinimization = 5,
        Generic = 6,
    }

    /// <summary>
    /// New is 0, so an unset SaveTo field reads as New.
    /// </summary>
    public enum SaveTo
    {
        New = 0,
        UpdateExisting = 1,
        AddToExisting = 2,
    }

    /// <summary>
    /// Dry is 1 and Wet is 2, so default(PondType) is 0 and matches neither.
    /// </summary>
    public enum PondType
    {
        /// <summary>
        /// With ResourceType set, DisplayAttribute.GetName reads Name as a property of Strings and
        /// returns the localized text rather than the key.
        /// </summary>
        [Display(Name = "POND_TYPE_DRY", ResourceType = typeof(Strings))]
        Dry = 1,

        [Display(Name = "POND_TYPE_WET", ResourceType = typeof(Strings))]
        Wet = 2,
    }

    /// <summary>
    /// The values run from 1 to 3 and 0 matches no member, so a raw int must be 1, 2 or 3 to name a
    /// mode.
    /// </summary>
    public enum SlopeConstraintType
    {
        [Display(Name = "SLOPE_TYPE_NO", ResourceType = typeof(Strings))]
        NoSlope = 1,

        [Display(Name = "SLOPE_TYPE_GLOBAL", ResourceType = typeof(Strings))]
        UseGlobal = 2,

        [Display(Name = "SLOPE_TYPE_CUSTOMIZE", ResourceType = typeof(Strings))]
        Customize = 3
    }

    /// <summary>
    /// Casting by number into ElementCategoryTypeUI misreads these values:
    /// (ElementCategoryTypeUI)ToolType.LowPoint is BoundedPoint, and ToolType.Curb (8) becomes
    /// ExclusionZone.
    /// </summary>
    public enum ToolType
    {
        [Display(Name = "ELEMENT_TYPE_UNCLASSIFIED", ResourceType = typeof(Strings))]
        [DisplayPluralName(PluralName = "ELEMENT_TYPE_UNCLASSIFIEDS")]
        Unclassified = 0,

        [Display(Name = "ELEMENT_TYPE_LOW_POINT", ResourceType = typeof(Strings))]
        [DisplayPluralName(PluralName = "ELEMENT_TYPE_LOW_POINTS")]
        LowPoint = 1,

        [Display(Name = "ELEMENT_TYPE_BOUNDED_POINT", ResourceType = typeof(Strings))]
        [DisplayPluralName(PluralName = "ELEMENT_TYPE_BOUNDED_POINTS")]
        BoundedPoint = 2,

        [Display(Name = "ELEMENT_TYPE_ALIGNED_EDGE", ResourceType = typeof(Strings))]
        [DisplayPluralName(PluralName = "ELEMENT_TYPE_ALIGNED_EDGES")]
        AlignedEdge = 3,

        [Display(Name = "ELEMENT_TYPE_BEND_LINE", ResourceType = typeof(Strings))]
        [DisplayPluralName(PluralName = "ELEMENT_TYPE_BEND_LINES")]
        BendLine = 4,

        [Display(Name = "ELEMENT_TYPE_DRAIN_LINE", ResourceType = typeof(Strings))]
        [DisplayPluralName(PluralName = "ELEMENT_TYPE_DRAIN_LINES")]
        DrainLine = 5,

        [Display(Name = "ELEMENT_TYPE_ELEVATION_OFFSET", ResourceType = typeof(Strings))]
        [DisplayPluralName(PluralName = "ELEMENT_TYPE_ELEVATION_OFFSETS")]
        ElevationOffset = 6,

        [Display(Name = "ELEMENT_TYPE_ZONE", ResourceType = typeof(Strings))]
        [DisplayPluralName(PluralName = "ELEMENT_TYPE_ZONES")]
        Zone = 7,

        [Display(Name = "ELEMENT_TYPE_CURB", ResourceType = typeof(Strings))]
        [DisplayPluralName(PluralName = "ELEMENT_TYPE_CURBS")]
        Curb = 8,

        [Display(Name = "ELEMENT_TYPE_BUILDING_PAD", ResourceType = typeof(Strings))]
        [DisplayPluralName(PluralName = "ELEMENT_TYPE_BUILDING_PADS")]
        BuildingPad = 9,

        [Display(Name = "ELEMENT_TYPE_POND", ResourceType = typeof(Strings))]
        [DisplayPluralName(PluralName = "ELEMENT_TYPE_PONDS")]
        Pond = 10,

        [Display(Name = "ELEMENT_TYPE_EXCLUSION_ZONE", ResourceType = typeof(Strings))]
        [DisplayPluralName(PluralName = "ELEMENT_TYPE_EXCLUSION_ZONES")]
        ExclusionZone = 11,

        [Display(Name = "ELEMENT_TYPE_RETAINING_WALL", ResourceType = typeof(Strings))]
        [DisplayPluralName(PluralName = "ELEMENT_TYPE_RETAINING_WALLS")]
        RetainingWall = 12,
        
        [Display(Name = "ELEMENT_TYPE_RIDGE_LINE", ResourceType = typeof(Strings))]
        [DisplayPluralName(PluralName = "ELEMENT_TYPE_RIDGE_LINES")]
        RidgeLine = 13,

        [Display(Name = "ELEMENT_TYPE_PATHWAY", ResourceType = typeof(Strings))]
        [DisplayPluralName(PluralName = "ELEMENT_TYPE_PATHWAYS")]
        Pathway = 14
    }

    /// <summary>
    /// Values fall in three bands: 0 to 9, 100 to 105 with 103 unused, and 1000. Enum.GetValues
    /// sorts by value, so RetainingWall and Pathway come before GradingLimit although they are
    /// declared after it.
    /// </summary>
    public enum ElementCategoryTypeUI
    {
        [Display(Name = "ELEMENT_TYPE_LOW_POINT", ResourceType = typeof(Strings))]
        LowPoint = 0,
        [Display(Name = "ELEMENT_TYPE_BOUNDED_POINT", ResourceType = typeof(Strings))]
        BoundedPoint = 1,
        [Display(Name = "ELEMENT_TYPE_ALIGNED_EDGE", ResourceType = typeof(Strings))]
        AlignedEdge = 2,
        /// <summary>
        /// Offset and SurfaceZone reuse the ELEVATION_OFFSET and ZONE keys, so they show the same
        /// text as ToolType.ElevationOffset and ToolType.Zone.
        /// </summary>
        [Display(Name = "ELEMENT_TYPE_ELEVATION_OFFSET", ResourceType = typeof(Strings))]
        Offset = 3,
        [Display(Name = "ELEMENT_TYPE_DRAIN_LINE", ResourceType = typeof(Strings))]
        DrainLine = 4,
        [Display(Name = "ELEMENT_TYPE_ZONE", ResourceType = typeof(Strings))]
        SurfaceZone = 5,
        [Display(Name = "ELEMENT_TYPE_BEND_LINE", ResourceType = typeof(Strings))]
        BendLine = 6,
        [Display(Name = "ELEMENT_TYPE_UNCLASSIFIED", ResourceType = typeof(Strings))]
        Unclassified = 7,
        [Display(Name = "ELEMENT_TYPE_EXCLUSION_ZONE", ResourceType = typeof(Strings))]
        ExclusionZone = 8,
        [Display(Name = "ELEMENT_TYPE_RIDGE_LINE", ResourceType = typeof(Strings))]
        RidgeLine = 9,
        [Display(Name = "ELEMENT_TYPE_CURB", ResourceType = typeof(Strings))]
        Curb = 100,
        [Display(Name = "ELEMENT_TYPE_BUILDING_PAD", ResourceType = typeof(Strings))]
        BuildingPad = 101,
        [Display(Name = "ELEMENT_TYPE_POND", ResourceType = typeof(Strings))]
        Pond = 102,
        [Display(Name = "ELEMENT_TYPE_GRADING_LIMIT", ResourceType = typeof(Strings))]
        GradingLimit = 1000,
        [Display(Name = "ELEMENT_TYPE_RETAINING_WALL", ResourceType = typeof(Strings))]
        RetainingWall = 104,
        [Display(Name = "ELEMENT_TYPE_PATHWAY", ResourceType = typeof(Strings))]
        Pathway = 105,
    }

    /// <summary>
    /// Converts both ways between a property set value and the value named jsValue. Both sides are
    /// typed object, which leaves type checks to each implementation.
    /// </summary>
    public interface PsetValueConverter
    {
        object ConvertFromPsetValue(object psetValue);
        object ConvertToPsetValue(object jsValue);
    }
    /// <summary>
    /// Implicit values are 0, 1 and 2; PondType and SlopeConstraintType here are list members, not
    /// the enums of the same names.
    /// </summary>
    public enum PropertyListType
    {
        GradingType,
        PondType,
        SlopeConstraintType
    }

    /// <summary>
    /// Implicit values run from 0 to 6, and Standard is 0, so it is the default.
    /// </summary>
    public enum PropertyFormatType
    {
        Standard,
        Toggle,
        Percentage,
        Degree,
        RunOverRise,
        Length,
        Volume
    }

    /// <summary>
    /// NoUpgradeNeede is 0, so a default UpgradeStatus reports no upgrade needed rather than a
    /// failure.
    /// </summary>
    public enum UpgradeStatus
    {
        NoUpgradeNeede,
        UpgradeSuccess,
        CompatibleNewVersion,
        IncompatibleVersion,
        UpgradeFailure,
    }
}
