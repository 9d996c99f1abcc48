/*
 * Builds the shade grip data that the grip overrules add for grading entities. GetShadeGrips opens
 * one OpenCloseTransaction and checks that the entity carries the property set for the tool type.
 * It then picks a one-sided shade for curbs and retaining walls or a two-sided shade for pathways.
 * Both builders project the entity to a curve. They read its properties through the shared
 * transaction to set the side, width and color of each OffsetData.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.Brirono.Data;
using System;
using System.Collections.Generic;

namespace Autodesk.Civil.Brirono.UI
{
    public static class GripOverruleHelper
    {
        /// <summary>
        /// Returns null when the entity has no projected curve. The Reverse property chooses the
        /// side: true gives an offset factor of -2, and false or missing gives 2. The offset uses
        /// centerline-scale units and the entity's resolved color at transparency 128.
        /// </summary>
        private static ShadeGripData getOneSideShadeGrip( Entity entity, ToolType type, OpenCloseTransaction t ) 
        {
            Curve3d projectedCurve = GradingGeometry.GetProjectedCurve( entity );
            if( projectedCurve == null )
                return null;

            bool left = false;
            var v = GfElementProperties.Get( t, type, entity, PropNames.Reverse );
            if( v != null )
            {
                left = ( bool ) v;
            }

            System.Drawing.Color colorValue = GradingObject.ResolveColor( entity, t );
            EntityColor color = new EntityColor( colorValue.R, colorValue.G, colorValue.B );

            short multiplier = left ? ( short ) -2 : ( short ) 2;

            OffsetData[] offs = new OffsetData[]
                             {
                new OffsetData( multiplier, color, new Transparency(128), OffsetData.DistUnitType.CenterLineScaleFactor )
                };

            return new ShadeGripData( projectedCurve, color, offs );
        }

        /// <summary>
        /// Turns a packed integer color property into an EntityColor by casting each decoded
        /// component to a byte.
        /// </summary>
        private static EntityColor decodeColor( int color )
        {
            Color realColor = Color.decodeColor( color);
            return new EntityColor( ( byte )realColor.r, ( byte )realColor.g, ( byte )realColor.b );
        }

        /// <summary>
        /// Returns null when the side's on/off property is missing or false, so that side adds no
        /// offset. Otherwise the world-unit width is signed by side: a stored width of 3 gives 3 on
        /// the left and -3 on the right. A missing width gives 0, a missing color gives black, and
        /// alpha is 255.
        /// </summary>
        private static OffsetData getOffsetData( Entity entity, ToolType type, OpenCloseTransaction t, bool left )
        {
            bool active = false;
            var v = GfElementProperties.Get( t, type, entity, left ? PropNames.LeftSide : PropNames.RightSide );
            if( v != null )
            {
                active = ( bool ) v;
            }

            if( !active )
                return null;

            {
                double width = 0;
                EntityColor color = new EntityColor(0, 0, 0);
                v = GfElementProperties.Get( t, type, entity, left ? PropNames.LeftWidth : PropNames.RightWidth );
                if( v != null )
                {
                    width = ( double ) v * (left ?  1 : -1);
                }
                
                v = GfElementProperties.Get( t, type, entity, left ? PropNames.LeftColor : PropNames.RightColor );
                if( v != null )
                {
                    color = decodeColor( ( int ) v );
                }

                return new OffsetData( width, color, new Transparency(255), OffsetData.DistUnitType.World );
            }
        }

        /// <summary>
        /// Offsets are listed left then right. If neither side is active, the grip is still
        /// returned with an empty offset array. The result is null only when there is no projected
        /// curve.
        /// </summary>
        private static ShadeGripData getTwoSideShadeGrip( Entity entity, ToolType type, OpenCloseTransaction t )
        {
            Curve3d projectedCurve = GradingGeometry.GetProjectedCurve( entity );
            if( projectedCurve == null )
                return null;

            OffsetData left = getOffsetData( entity, type, t, true );
            OffsetData right = getOffsetData( entity, type, t, false );

            System.Drawing.Color colorValue = GradingObject.ResolveColor( entity, t );
            EntityColor entityColor = new EntityColor( colorValue.R, colorValue.G, colorValue.B );

            var offsets = new List<OffsetData>( );

            if( left != null )
            {
                offsets.Add( left );
            }
            if( right != null )
            {
                offsets.Add( right );
            }
            
            return new ShadeGripData( projectedCurve, entityColor, offsets.ToArray( ) );
        }

        /// <summary>
        /// Returns null when the entity is not in a database or lacks the tool's property set.
        /// Otherwise it returns a list with at most one grip, which is empty for tool types other
        /// than curb, retaining wall and pathway.
        /// </summary>
        public static IList<GripData> GetShadeGrips( Entity entity, ToolType type )
        {
            if( entity.Database == null )
                return null;

            using ( OpenCloseTransaction t = entity.Database.TransactionManager.StartOpenCloseTransaction( ) )
            {
                if ( GradingObject.PsetIdForObject( type, entity, t ).IsValid == false )
                {
                    return null;
                }

                IList<GripData> res = new List<GripData>( );
                if( type == ToolType.Curb || type == ToolType.RetainingWall )
                {
                    ShadeGripData shadeGrip = getOneSideShadeGrip( entity, type, t );
                    if( shadeGrip != null )
                    {
                        res.Add( shadeGrip );
                    }
                }
                else if( type == ToolType.Pathway )
                {
                    ShadeGripData shadeGrip = getTwoSideShadeGrip( entity, type, t );
                    if( shadeGrip != null )
                    {
                        res.Add( shadeGrip );
                    }
                }

                t.Commit( );

                return res;
            }
        }
    }
}
