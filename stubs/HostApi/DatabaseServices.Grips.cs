// Stand-in for the CAD host's API (Autodesk.AutoCAD.DatabaseServices), written from the plug-in's callers.
// Grips: grip data, grip collections and grip overrules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// This stub declares no flag values, while AutoCAD's GetGripPointsFlags names several, so code
    /// here can pass only the zero value or numbers cast to the enum.
    /// </summary>
    [Flags]
    public enum GetGripPointsFlags
    {
    }

    /// <summary>
    /// This stub declares no flag values, while AutoCAD's MoveGripPointsFlags names several, so
    /// code here can pass only the zero value or numbers cast to the enum.
    /// </summary>
    [Flags]
    public enum MoveGripPointsFlags
    {
    }

    /// <summary>A grip shown on a selected entity; the state it is given is kept.</summary>
    public partial class GripData : DisposableWrapper
    {
        [Flags]
        public enum Context
        {
            SharedGrip = 1,
            MultiHotGrip = 2,
        }

        public enum DrawType
        {
            WarmGrip = 0,
            HoverGrip = 1,
            HotGrip = 2,
            DragImageGrip = 3,
        }

        public enum ReturnValue
        {
            Ok = 0,
            GripHotToWarm = 2,
            GetNewGripPoints = 3,
        }

        public GripData()
        {
        }

        public Point3d GripPoint { get; set; }

        public bool DrawAtDragImageGripPoint { get; set; }

        public bool GizmosEnabled { get; set; }

        public bool HotGripInvokesRightClick { get; set; }

        public bool IsPerViewport { get; set; }

        public bool ModeKeywordsDisabled { get; set; }

        public bool RubberBandLineDisabled { get; set; }

        public bool SkipWhenShared { get; set; }

        public bool TriggerGrip { get; set; }

        /// <summary>The grip's tooltip; none by default.</summary>
        public virtual string GetTooltip()
        {
            return null;
        }

        /// <summary>Called when the grip is made hot (clicked).</summary>
        public virtual ReturnValue OnHotGrip(ObjectId entityId, Context contextFlags)
        {
            return ReturnValue.Ok;
        }

        /// <summary>Draws the grip; false lets the host draw its default square.</summary>
        public virtual bool ViewportDraw(ViewportDraw worldDraw, ObjectId entityId, DrawType type, Point3d? imageGripPoint, int gripSizeInPixels)
        {
            return false;
        }
    }

    public partial class GripDataCollection : IEnumerable<GripData>
    {
        private readonly List<GripData> m_items = new List<GripData>();

        public GripDataCollection()
        {
        }

        public int Add(GripData g)
        {
            m_items.Add(g);
            return m_items.Count - 1;
        }

        public void Remove(GripData g)
        {
            m_items.Remove(g);
        }

        public IEnumerator<GripData> GetEnumerator()
        {
            return m_items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Overrules an entity's grips. The host asks the applicable grip overrules in registration
    /// order: each one's base method passes on to the next, the last to the entity's own grips.
    /// </summary>
    public abstract partial class GripOverrule : Overrule
    {
        private sealed class Frame
        {
            internal Entity Entity;
            internal List<GripOverrule> Chain;
            internal int Index;
        }

        [ThreadStatic]
        private static List<Frame> t_frames;

        private static List<Frame> Frames
        {
            get { return t_frames ?? (t_frames = new List<Frame>()); }
        }

        internal static List<GripOverrule> ChainFor(Entity entity)
        {
            return Overrule.GetOverrules<GripOverrule>(entity).ToList();
        }

        public virtual void GetGripPoints(Entity entity, GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
            Frame frame = CurrentFrame(entity);
            if (frame == null)
            {
                entity.SubGetGripPoints(grips, curViewUnitSize, gripSize, curViewDir, bitFlags);
                return;
            }
            CallGetGripPoints(entity, frame.Chain, frame.Index + 1, grips, curViewUnitSize, gripSize, curViewDir, bitFlags);
        }

        public virtual void MoveGripPointsAt(Entity entity, GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            Frame frame = CurrentFrame(entity);
            if (frame == null)
            {
                entity.SubMoveGripPointsAt(grips, offset, bitFlags);
                return;
            }
            CallMoveGripPointsAt(entity, frame.Chain, frame.Index + 1, grips, offset, bitFlags);
        }

        private Frame CurrentFrame(Entity entity)
        {
            List<Frame> frames = Frames;
            for (int i = frames.Count - 1; i >= 0; i--)
            {
                Frame f = frames[i];
                if (ReferenceEquals(f.Entity, entity) && ReferenceEquals(f.Chain[f.Index], this))
                {
                    return f;
                }
            }
            return null;
        }

        internal static void CallGetGripPoints(Entity entity, List<GripOverrule> chain, int index, GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
            if (index >= chain.Count)
            {
                entity.SubGetGripPoints(grips, curViewUnitSize, gripSize, curViewDir, bitFlags);
                return;
            }
            var frame = new Frame { Entity = entity, Chain = chain, Index = index };
            Frames.Add(frame);
            try
            {
                chain[index].GetGripPoints(entity, grips, curViewUnitSize, gripSize, curViewDir, bitFlags);
            }
            finally
            {
                Frames.Remove(frame);
            }
        }

        internal static void CallMoveGripPointsAt(Entity entity, List<GripOverrule> chain, int index, GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            if (index >= chain.Count)
            {
                entity.SubMoveGripPointsAt(grips, offset, bitFlags);
                return;
            }
            var frame = new Frame { Entity = entity, Chain = chain, Index = index };
            Frames.Add(frame);
            try
            {
                chain[index].MoveGripPointsAt(entity, grips, offset, bitFlags);
            }
            finally
            {
                Frames.Remove(frame);
            }
        }
    }
}
