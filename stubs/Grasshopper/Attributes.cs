// Stand-in for the host library Grasshopper: object attributes (positions and bounds on the
// canvas) in Grasshopper.Kernel and Grasshopper.Kernel.Attributes. Own plain code: bounds are a
// rectangle of the object's layout size centred on its pivot.
using System.Drawing;
using Grasshopper.Kernel.Attributes;

namespace Grasshopper.Kernel
{
    public abstract class GH_Attributes<T> : IGH_Attributes where T : class, IGH_DocumentObject
    {
        PointF _pivot;
        RectangleF _bounds;
        bool _layoutExpired = true;

        protected GH_Attributes(T owner) { Owner = owner; }

        public T Owner { get; }
        public IGH_DocumentObject DocObject => Owner;
        public virtual IGH_Attributes Parent { get; set; }
        public IGH_Attributes GetTopLevel => Parent == null ? this : Parent.GetTopLevel;
        public virtual bool Selected { get; set; }

        public virtual PointF Pivot
        {
            get { return _pivot; }
            set
            {
                if (!_layoutExpired) _bounds.Offset(value.X - _pivot.X, value.Y - _pivot.Y);
                _pivot = value;
            }
        }

        public virtual RectangleF Bounds
        {
            get
            {
                if (_layoutExpired) PerformLayout();
                return _bounds;
            }
            set
            {
                _bounds = value;
                _layoutExpired = false;
            }
        }

        public virtual PointF InputGrip => new PointF(Bounds.Left, Bounds.Top + Bounds.Height / 2f);
        public virtual PointF OutputGrip => new PointF(Bounds.Right, Bounds.Top + Bounds.Height / 2f);

        public void ExpireLayout() => _layoutExpired = true;

        void PerformLayout()
        {
            _bounds = Layout();
            _layoutExpired = false;
        }

        /// <summary>The bounds from the pivot and the object's layout size.</summary>
        protected virtual RectangleF Layout()
        {
            var size = LayoutSize();
            return new RectangleF(Pivot.X - size.Width / 2f, Pivot.Y - size.Height / 2f, size.Width, size.Height);
        }

        protected virtual SizeF LayoutSize() =>
            Owner is GH_DocumentObject d ? d.LayoutSize : new SizeF(50f, 20f);
    }

    public class GH_FloatingParamAttributes : GH_Attributes<IGH_Param>
    {
        public GH_FloatingParamAttributes(IGH_Param owner) : base(owner) { }
    }

    /// <summary>Attributes of a component's input or output: a row along the component's edge.</summary>
    public class GH_LinkedParamAttributes : GH_Attributes<IGH_Param>
    {
        public GH_LinkedParamAttributes(IGH_Param owner, IGH_Attributes parent) : base(owner) { Parent = parent; }

        /// <summary>
        /// Setting Pivot or Bounds on an input or output has no effect here, because both are
        /// derived from the parent's bounds; Grasshopper's own attributes store the values that are
        /// set.
        /// </summary>
        public override PointF Pivot
        {
            get
            {
                var b = Bounds;
                return new PointF(b.X + b.Width / 2f, b.Y + b.Height / 2f);
            }
            set { }
        }

        public override RectangleF Bounds
        {
            get
            {
                var component = Parent?.DocObject as IGH_Component;
                if (component == null) return RectangleF.Empty;
                var pb = Parent.Bounds;
                bool input = component.Params.Input.Contains(Owner);
                var list = input ? component.Params.Input : component.Params.Output;
                int index = Math.Max(0, list.IndexOf(Owner));
                float h = pb.Height / Math.Max(1, list.Count);
                const float w = 20f;
                return new RectangleF(input ? pb.Left : pb.Right - w, pb.Top + index * h, w, h);
            }
            set { }
        }

        public override bool Selected
        {
            get { return Parent?.Selected ?? false; }
            set { }
        }
    }
}

namespace Grasshopper.Kernel.Attributes
{
    public class GH_ComponentAttributes : GH_Attributes<IGH_Component>
    {
        public GH_ComponentAttributes(IGH_Component owner) : base(owner) { }

        /// <summary>
        /// The size depends only on the row count, so three inputs and one output give 100 by
        /// 3*20+4 = 64, while Grasshopper also measures the parameter names.
        /// </summary>
        protected override SizeF LayoutSize()
        {
            int rows = Math.Max(1, Math.Max(Owner.Params.Input.Count, Owner.Params.Output.Count));
            return new SizeF(100f, rows * 20f + 4f);
        }
    }
}
