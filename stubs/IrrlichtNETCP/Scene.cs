// A stand-in for the Irrlicht .NET CP engine wrapper: the scene graph. Nodes register from the root down,
// then render in the order they registered; a text node prints its text as a console line.
using System;
using System.Collections.Generic;

namespace IrrlichtNETCP
{
    public enum DebugSceneType { DebugNothing = 0, DebugBBox = 1, DebugNormals = 2, DebugSkeleton = 4, DebugBoxEmbedded = 8 }
    public enum SceneNodeRenderPass { Solid }

    public class SceneManager
    {
        internal SceneNode Root;
        List<SceneNode> _toRender = new List<SceneNode>();

        internal SceneManager(VideoDriver driver)
        {
            VideoDriver = driver;
            Root = new SceneNode(null, this, -1);
        }

        public VideoDriver VideoDriver { get; private set; }
        public CameraSceneNode ActiveCamera { get; private set; }

        public CameraSceneNode AddCameraSceneNode(SceneNode parent)
        {
            ActiveCamera = new CameraSceneNode(parent, this);
            return ActiveCamera;
        }

        /// <summary>
        /// The engine moves this camera with the arrow keys and the mouse; here it stays where it is put.
        /// </summary>
        public CameraSceneNode AddCameraSceneNodeFPS(SceneNode parent, float rotateSpeed, float moveSpeed, bool noVerticalMovement)
        {
            return AddCameraSceneNode(parent);
        }

        /// <summary>
        /// The font and color are ignored here; the engine's text node draws its text with both.
        /// </summary>
        public TextSceneNode AddTextSceneNode(GUIFont font, string text, Color color, SceneNode parent)
        {
            TextSceneNode node = new TextSceneNode(parent, this);
            node.Text = text;
            return node;
        }

        /// <summary>
        /// The size is ignored here; the engine's billboard takes it as its width and height.
        /// </summary>
        public BillboardSceneNode AddBillboardSceneNode(SceneNode parent, Dimension2Df size, int id)
        {
            return new BillboardSceneNode(parent, this, id);
        }

        /// <summary>
        /// The pass is ignored and nodes render in the order they registered; the engine sorts them
        /// by pass.
        /// </summary>
        public void RegisterNodeForRendering(SceneNode node, SceneNodeRenderPass pass)
        {
            _toRender.Add(node);
        }

        public void DrawAll()
        {
            Root.OnRegisterSceneNode();
            foreach (SceneNode node in _toRender)
                node.Render();
            _toRender.Clear();
        }
    }

    public class SceneNode
    {
        internal SceneManager Manager;
        SceneNode _parent;
        List<SceneNode> _children = new List<SceneNode>();

        internal SceneNode(SceneNode parent, SceneManager mgr, int id)
        {
            Manager = mgr;
            _parent = parent != null ? parent : mgr.Root;
            if (_parent != null)
                _parent._children.Add(this);
            Scale = new Vector3D(1, 1, 1);
            Visible = true;
        }

        public Vector3D Position { get; set; }
        public Vector3D Rotation { get; set; }
        public Vector3D Scale { get; set; }
        public bool Visible { get; set; }
        /// <summary>
        /// Stored only; nothing here draws debug data, while the engine draws the chosen boxes or
        /// normals for the node.
        /// </summary>
        public DebugSceneType DebugDataVisible { get; set; }

        /// <summary>
        /// The parent's transformation times this node's own: translation, rotation, then scale.
        /// </summary>
        public Matrix4 AbsoluteTransformation
        {
            get
            {
                Matrix4 m = new Matrix4();
                m.RotationDegrees = Rotation;
                for (int row = 0; row < 3; row++)
                {
                    m.M[row * 4] *= Scale.X;
                    m.M[row * 4 + 1] *= Scale.Y;
                    m.M[row * 4 + 2] *= Scale.Z;
                }
                m.M[3] = Position.X;
                m.M[7] = Position.Y;
                m.M[11] = Position.Z;
                return _parent == null ? m : _parent.AbsoluteTransformation * m;
            }
        }

        public Vector3D AbsolutePosition
        {
            get
            {
                Vector3D origin = new Vector3D();
                return AbsoluteTransformation.TransformVect(ref origin);
            }
        }

        public virtual Box3D BoundingBox
        {
            get { return new Box3D(); }
        }

        public Box3D TransformedBoundingBox
        {
            get
            {
                Vector3D[] edges = null;
                BoundingBox.GetEdges(ref edges);
                Matrix4 m = AbsoluteTransformation;
                Box3D box = new Box3D();
                box.MinEdge = box.MaxEdge = m.TransformVect(ref edges[0]);
                for (int i = 1; i < edges.Length; i++)
                    box.AddInternalPoint(m.TransformVect(ref edges[i]));
                return box;
            }
        }

        public virtual Material GetMaterial(int i)
        {
            return null;
        }

        public virtual uint MaterialCount
        {
            get { return 0; }
        }

        public void SetMaterialFlag(MaterialFlag flag, bool value)
        {
            for (int i = 0; i < MaterialCount; i++)
            {
                Material m = GetMaterial(i);
                if (flag == MaterialFlag.Lighting)
                    m.Lighting = value;
                else if (flag == MaterialFlag.FogEnable)
                    m.FogEnable = value;
                else
                    m.Wireframe = value;
            }
        }

        public void SetMaterialTexture(int layer, Texture texture)
        {
            for (int i = 0; i < MaterialCount; i++)
                GetMaterial(i).Textures[layer] = texture;
        }

        public void SetMaterialType(MaterialType type)
        {
            SetMaterialType((int)type);
        }

        public void SetMaterialType(int type)
        {
            for (int i = 0; i < MaterialCount; i++)
                GetMaterial(i).MaterialType = (MaterialType)type;
        }

        public virtual void OnRegisterSceneNode()
        {
            if (Visible)
                foreach (SceneNode child in _children)
                    child.OnRegisterSceneNode();
        }

        public virtual void Render()
        {
        }
    }

    public class CameraSceneNode : SceneNode
    {
        internal CameraSceneNode(SceneNode parent, SceneManager mgr)
            : base(parent, mgr, -1)
        {
        }

        public float FarValue { get; set; }
    }

    public class TextSceneNode : SceneNode
    {
        internal TextSceneNode(SceneNode parent, SceneManager mgr)
            : base(parent, mgr, -1)
        {
        }

        public string Text { get; set; }

        public override void OnRegisterSceneNode()
        {
            if (Visible)
                Manager.RegisterNodeForRendering(this, SceneNodeRenderPass.Solid);
            base.OnRegisterSceneNode();
        }

        public override void Render()
        {
            Console.WriteLine(Text);
        }
    }

    public class BillboardSceneNode : SceneNode
    {
        /// <summary>
        /// The quad has six indices but no vertices, enough here since drawing only counts its two
        /// triangles; the engine's billboard builds four vertices.
        /// </summary>
        static MeshBuffer _quad = new MeshBuffer(VertexType.Standard);
        Material _material = new Material();

        static BillboardSceneNode()
        {
            ushort[] indices = { 0, 1, 2, 0, 2, 3 };
            for (uint i = 0; i < indices.Length; i++)
                _quad.SetIndex(i, indices[i]);
        }

        internal BillboardSceneNode(SceneNode parent, SceneManager mgr, int id)
            : base(parent, mgr, id)
        {
        }

        public override Material GetMaterial(int i)
        {
            return _material;
        }

        public override uint MaterialCount
        {
            get { return 1; }
        }

        public override void OnRegisterSceneNode()
        {
            if (Visible)
                Manager.RegisterNodeForRendering(this, SceneNodeRenderPass.Solid);
            base.OnRegisterSceneNode();
        }

        public override void Render()
        {
            // The world transform is the node's own rotation, with no turn toward the camera as
            // the engine's billboards make.
            Manager.VideoDriver.SetTransform(TransformationState.World, AbsoluteTransformation);
            Manager.VideoDriver.SetMaterial(_material);
            Manager.VideoDriver.DrawMeshBuffer(_quad);
        }
    }
}

namespace IrrlichtNETCP.Inheritable
{
    /// <summary>
    /// The scene node that a program's own nodes derive from.
    /// </summary>
    public abstract class ISceneNode : SceneNode
    {
        protected ISceneNode(SceneNode parent, SceneManager mgr, int id)
            : base(parent, mgr, id)
        {
        }
    }
}

namespace IrrlichtNETCP.Extensions
{
    public class WaterSceneNode : SceneNode
    {
        public WaterSceneNode(SceneNode parent, SceneManager mgr, Dimension2Df tileSize, Dimension2D tileCount, Dimension2D renderTargetSize)
            : base(parent, mgr, -1)
        {
        }

        public float RefractionFactor { get; set; }

        /// <summary>
        /// Draws the scene again, as the engine does into the water's reflection.
        /// </summary>
        public void Update()
        {
            Manager.DrawAll();
        }
    }
}
