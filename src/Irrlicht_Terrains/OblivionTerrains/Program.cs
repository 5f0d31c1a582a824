/*
 * Builds a square grid of terrain tiles from noise heightmaps. Each tile is drawn by a scene node
 * that keeps several pre-built levels of detail and picks one per frame from the camera's
 * distance. Main generates every heightmap first, turns each into a node whose meshes span 0..256
 * local units, then scales and places the nodes so that neighbouring tiles meet edge to edge.
 * During the render loop, Program and the nodes share the static flags RealRender and
 * TerrainDrawn. Keys change the debug display, wireframe and the camera's far value, and the far
 * value sets the level-of-detail bands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IrrlichtNETCP;
using System.Runtime.InteropServices;
using IrrlichtNETCP.Extensions;
using IrrlichtNETCP.Extensions.Other;

namespace IrrlichtTerrainGenerator
{
    class Program
    {
        /// <summary>
        /// Every tile node created in Main; the key handler and the on-screen counter both walk
        /// this list.
        /// </summary>
        static List<ProgressiveTerrainSceneNode> terrains = new List<ProgressiveTerrainSceneNode>();
        /// <summary>
        /// World height for a raw height of 255: Main scales Y by 6000 / 255, about 23.53 world
        /// units per height unit.
        /// </summary>
        static float TerrainHeight = 6000;
        /// <summary>
        /// Primitive count read at the end of the previous frame; the overlay shows the difference
        /// between the current count and this value.
        /// </summary>
        static int lastPolyCount = 0;
        static bool Exit = false;
        /// <summary>
        /// Each terrain node's Render adds one, and the loop resets it to zero after every frame,
        /// so the overlay shows the tiles drawn in the frame being finished.
        /// </summary>
        public static int TerrainDrawn = 0;
        /// <summary>
        /// Read by terrain nodes when choosing a level of detail. It is false only while
        /// water.Update runs, which gives every node in range its coarsest mesh.
        /// </summary>
        public static bool RealRender = false;
        static VideoDriver _driver;
        static SceneManager _scene;
        static IrrlichtDevice _device;

        /// <summary>
        /// Heightmap samples per tile side. It must equal the node's own constant of 256, which
        /// LoadHeightMap(float[,]) checks.
        /// </summary>
        static int _terrainsize = 256;
        /// <summary>
        /// Tiles per side of the square grid: 5 gives 25 tiles.
        /// </summary>
        static int _terrainnumsqrt = 5;
        /// <summary>
        /// World units between samples. It is used both as each node's X/Z scale and in the noise
        /// coordinates, so one tile spans 256 * 200 = 51200 world units.
        /// </summary>
        static int _terrainspacing = 200;

        static void Main(string[] args)
        {
            _device = new IrrlichtDevice(DriverType.Direct3D9,
                new Dimension2D(800, 600), 32, false, true, false, true);
            // The shader and texture file names used below are relative to this folder.
            _device.FileSystem.WorkingDirectory = "medias";
            _driver = _device.VideoDriver;
            _scene = _device.SceneManager;
            _device.WindowCaption = "Irrlicht Infinite Terrain demo ... generating ... please wait";
            GUIFont ft = _device.GUIEnvironment.BuiltInFont;
            _scene.AddCameraSceneNode(null);
            _scene.AddCameraSceneNodeFPS(null, 100, 25000, false);
            // Also the distance that GetIndexForCameraPosition splits into level-of-detail bands,
            // and the fog distance passed to the shader.
            _scene.ActiveCamera.FarValue = 200000;
            _device.OnEvent += new OnEventDelegate(_device_OnEvent);

            // Material type id given to every tile; OnShaderSet supplies its shader constants each
            // time it is set.
            int mattype = _driver.GPUProgrammingServices.AddHighLevelShaderMaterialFromFiles("terrain.hlsl", "vertexMain", VertexShaderType.VertexShader_2_0,
                "terrain.hlsl", "pixelMain", PixelShaderType.PixelShader_2_0, OnShaderSet, MaterialType.Solid, 0);

            float[,][,] heightmaps = GenerateHeightmaps();
            for (int i = 0; i < _terrainnumsqrt; i++)
                for (int i2 = 0; i2 < _terrainnumsqrt; i2++)
                {
                    ProgressiveTerrainSceneNode terrain = new ProgressiveTerrainSceneNode(null, _scene, _device.GUIEnvironment, -1);
                    terrain.LoadHeightMap(heightmaps[i, i2]);
                    _scene.ActiveCamera.Position = new Vector3D(0, 500, 0);
                    terrain.SetMaterialTexture(0, _driver.GetTexture("grass.jpg"));
                    terrain.SetMaterialTexture(1, _driver.GetTexture("rock.jpg"));
                    terrain.SetMaterialTexture(2, _driver.GetTexture("snow.jpg"));
                    terrain.SetMaterialTexture(3, _driver.GetTexture("d01.png"));
                    terrain.SetMaterialFlag(MaterialFlag.Lighting, false);
                    terrain.SetMaterialFlag(MaterialFlag.FogEnable, false);
                    terrain.SetMaterialType(mattype);
                    // Local mesh coordinates run 0..256 in X and Z with raw heights in 0..255, so
                    // this scale makes a tile 51200 units wide and up to 6000 high.
                    terrain.Scale = new Vector3D(_terrainspacing, TerrainHeight / 255, _terrainspacing);
                    // An offset of 256 * 200 = 51200 per index puts each tile's far edge (local
                    // 256) exactly on the next tile's near edge (local 0).
                    terrain.Position = new Vector3D(i * (_terrainsize * _terrainspacing), 0, i2 * (_terrainsize * _terrainspacing));
                    terrains.Add(terrain);
                }
            _device.WindowCaption = "Irrlicht Infinite Terrain demo";
            _driver.SetFog(Color.Gray, true, 1.0f, 40000, 100, true, true);

            IrrlichtNETCP.Extensions.WaterSceneNode water = new IrrlichtNETCP.Extensions.WaterSceneNode(null, _scene, new Dimension2Df(1000, 1000), new Dimension2D(128, 128), new Dimension2D(480, 480));
            water.Position = new Vector3D(64000, 200, 64000);
            water.RefractionFactor = 1.0f;
            // Created hidden, so the loop below skips its Update.
            water.Visible = false;
            while (_device.Run() && !Exit)
            {
                _driver.BeginScene(true, true, Color.Gray);
                // RealRender is cleared around water.Update, so any terrain drawn during it takes
                // the coarsest level of detail. It is set again before the main DrawAll.
                RealRender = false;
                if (water != null && water.Visible)
                {
                    water.Update();
                }
                RealRender = true;
                _scene.DrawAll();
                ft.Draw("FPS : " + _driver.FPS + " - Polycount : " + (_driver.PrimitiveCountDrawn - lastPolyCount) + " - View Distance : " + _scene.ActiveCamera.FarValue, new Position2D(), Color.Red, false, false);
                ft.Draw("Terrains displayed : " + TerrainDrawn + "/" + terrains.Count, new Position2D(0, 20), Color.Red, false, false);
                ft.Draw("Keys : W for Wireframe view, D for debug datas print, R to increase view distance, F to decrease it, arrow keys/mouse to move/rotate camera.", new Position2D(0, 40), Color.Red, false, false);
                // Recorded so that the next frame's overlay shows the change from this point.
                lastPolyCount = _driver.PrimitiveCountDrawn;
                _driver.EndScene();
                TerrainDrawn = 0;
            }
            _device.Dispose();
        }

        /// <summary>
        /// Returning false leaves every event unhandled, so the FPS camera still receives the arrow
        /// keys and the mouse.
        /// </summary>
        private static bool _device_OnEvent(Event ev)
        {
            if (ev.Type == EventType.LogText)
            {
                Console.WriteLine(ev.LogText);
            }
            if (ev.Type == EventType.KeyInput)
            {
                if (ev.KeyPressedDown)
                    switch (ev.KeyCode)
                    {
                        case KeyCode.Escape:
                            Exit = true;
                            break;
                        case KeyCode.KeyD:
                            // Each node toggles from its own current state, so nodes stay in step
                            // only because all of them are toggled together.
                            foreach (var t in terrains)
                                t.DebugDataVisible = t.DebugDataVisible == DebugSceneType.DebugNothing ? DebugSceneType.DebugBBox | DebugSceneType.DebugBoxEmbedded | DebugSceneType.DebugNormals | DebugSceneType.DebugSkeleton : DebugSceneType.DebugNothing;
                            break;
                        case KeyCode.KeyW:
                            foreach (var t in terrains)
                                t.SetMaterialFlag(MaterialFlag.Wireframe, !t.GetMaterial(0).Wireframe);
                            break;
                        case KeyCode.KeyF:
                            // Each press moves the far value by 1000, which shifts every
                            // level-of-detail band and the fog distance passed to the shader.
                            _scene.ActiveCamera.FarValue -= 1000;
                            break;
                        case KeyCode.KeyR:
                            _scene.ActiveCamera.FarValue += 1000;
                            break;
                    }
            }
            return false;
        }

        /// <summary>
        /// With the Direct3D9 device created in Main, only the second branch runs. It builds the
        /// combined matrix as Projection * View * World for the vertex shader and passes the camera
        /// position and world matrix.
        /// </summary>
        private static void OnShaderSet(MaterialRendererServices services, int userData)
        {
            if (_driver.DriverType == DriverType.OpenGL)
            {
                services.SetPixelShaderConstant("diffuseMap", 0f);
                services.SetPixelShaderConstant("detailMap", 1f);
            }
            else
            {
                Matrix4 world = _driver.GetTransform(TransformationState.World);
                Matrix4 transform = _driver.GetTransform(TransformationState.Projection);
                transform *= _driver.GetTransform(TransformationState.View);
                transform *= world;
                services.SetVertexShaderConstant("mWorldViewProj", transform.ToShader());
                // This is the raw heightmap range before the node's Y scale, not the world height
                // in Program.TerrainHeight.
                services.SetVertexShaderConstant("TerrainHeight", 255f);
                services.SetVertexShaderConstant("FogDistance", _scene.ActiveCamera.FarValue);
                services.SetVertexShaderConstant("cameraPos", _scene.ActiveCamera.AbsolutePosition.ToShader());
                services.SetVertexShaderConstant("mWorld", world.ToShader());
            }
        }

        /// <summary>
        /// Fills a grid of 256 x 256 height arrays from two layers of simplex noise. Each tile
        /// samples from -25500 to 25500 in steps of 200 around its own centre, shifted by tile
        /// index * 51000. The last column of one tile therefore samples the same noise point as the
        /// first column of the next, so shared edges match.
        /// </summary>
        private static float[,][,] GenerateHeightmaps()
        {
            float[,][,] heightmaps = new float[_terrainnumsqrt, _terrainnumsqrt][,];
            for (int x = 0; x < _terrainnumsqrt; x++)
            {
                for (int y = 0; y < _terrainnumsqrt; y++)
                {
                    heightmaps[x, y] = new float[_terrainsize, _terrainsize];

                    int size = _terrainsize - 1;
                    int sizez = _terrainsize - 1;
                    int widthInMeters = size * _terrainspacing;
                    int lengthInMeters = sizez * _terrainspacing;
                    int xEntryPoint = -widthInMeters / 2;
                    int zEntryPoint = lengthInMeters / 2;
                    int xExitPoint = widthInMeters / 2;
                    int zExitPoint = -lengthInMeters / 2;

                    // z runs from +25500 down to -25500, which is 256 values. zp = (z + 25500) /
                    // 200 maps these to 255 down to 0, and xp likewise maps x1 to 0..255.
                    for (int z = zEntryPoint; z >= zExitPoint; z -= _terrainspacing)
                    {
                        for (int x1 = xEntryPoint; x1 <= xExitPoint; x1 += _terrainspacing)
                        {
                            int xp = (x1 + widthInMeters / 2) / _terrainspacing;
                            int zp = (z + lengthInMeters / 2) / _terrainspacing;
                            // The main layer has frequency 0.00008 per unit and amplitude 255
                            // around 255. The second layer is ten times finer, with 1/40 the
                            // amplitude plus an offset of 63.75. Example: both noise values 0 give
                            // (255 + 63.75) / 2 = 159.375.
                            float v = PerlinSimplexNoise.noise((x1 + x * size * _terrainspacing) * 0.000080f, (z + y * size * _terrainspacing) * 0.000080f) * 255f + 255;
                            v += PerlinSimplexNoise.noise((x1 + x * size * _terrainspacing) * 0.000080f * 10, (z + y * size * _terrainspacing) * 0.000080f * 10) * 255f / 40f + 255f / 4;
                            heightmaps[x, y][xp, zp] = v / 2;
                        }
                    }
                }
            }
            return heightmaps;
        }
    }

    /// <summary>
    /// Terrain tile holding eight meshes of one heightmap at increasingly coarse sample steps, plus
    /// a half-resolution height grid for height queries.
    /// </summary>
    public class ProgressiveTerrainSceneNode : IrrlichtNETCP.Inheritable.ISceneNode
    {
        SceneManager _scene;
        VideoDriver _driver;
        TextSceneNode _text;
        const int _terrainsize = 256;

        Material _debugMat = new Material();
        /// <summary>
        /// One mesh per level of detail, with index 0 the finest; Render draws exactly one of them
        /// per frame.
        /// </summary>
        MeshBuffer[] _mbs = new MeshBuffer[8];
        /// <summary>
        /// Sample step used for each entry of _mbs; the debug label shows it.
        /// </summary>
        int[] _steps;
        uint _start = 0;
        /// <summary>
        /// Sample step of the finest mesh and of the collision grid.
        /// </summary>
        int _startstep = 2;
        /// <summary>
        /// Grid extent in samples; a mesh with a given step has ceil(_end / step) vertices per
        /// side.
        /// </summary>
        uint _end = _terrainsize;
        /// <summary>
        /// collision height values (x * end + y)
        /// </summary>
        float[] _collisions;

        /// <summary>
        /// Local bounds, grown by every GenerateMeshBuffer call and never reset.
        /// </summary>
        Box3D _bbox = new Box3D();
        Material _mat = new Material();

        /// <summary>
        /// Cleared once the Color overload has smoothed its first accepted mesh, so only that mesh
        /// is smoothed.
        /// </summary>
        bool firststep = true;

        public ProgressiveTerrainSceneNode(SceneNode parent, SceneManager mgr, GUIEnvironment gui, int id)
            : base(parent, mgr, id)
        {
            _scene = mgr;
            _debugMat.Lighting = false;
            _driver = mgr.VideoDriver;
            // Debug label. Render shows it while debug data is visible, and OnRegisterSceneNode
            // hides it again.
            _text = _scene.AddTextSceneNode(gui.BuiltInFont, "", Color.Red, null);
            _text.Visible = false;
        }

        /// <summary>
        /// Same as the float overload but reads heights from the red channel. No size check is
        /// made, so the array must be at least 256 x 256.
        /// </summary>
        public void LoadHeightMap(Color[,] heightmap)
        {
            // The step starts at 1 and grows by 1 for the first two slots and by 2 after that,
            // giving steps 2, 3, 5, 7, 9, 11, 13 and 15 when every build is accepted.
            int step = _startstep - 1;
            _steps = new int[_mbs.Length];
            bool reached;
            for (int i = 0; i < _mbs.Length; i++)
            {
                if (i <= 1) step += 1; else step += 2;
                _mbs[i] = GenerateMeshBuffer(heightmap, step, out reached);
                if (!reached) //Check ip we have reached the end !
                    i--;
                else //Ok, set step
                    _steps[i] = step;
            }

            GenerateCollisions(heightmap);
        }

        public void LoadHeightMap(float[,] heightmap)
        {
            if (heightmap.GetLength(0) != _terrainsize || heightmap.GetLength(1) != _terrainsize)
                throw new Exception("Invalid heightmap size !");
            int step = _startstep - 1;
            _steps = new int[_mbs.Length];
            bool reached;
            for (int i = 0; i < _mbs.Length; i++)
            {
                if (i <= 1) step += 1; else step += 2;
                _mbs[i] = GenerateMeshBuffer(heightmap, step, out reached);
                // A build is rejected when its last sample row stops more than 10 samples short of
                // the edge, and the same slot is retried with the next larger step. Example: step
                // 13 gives ceil(256 / 13) = 20 rows with the last at 19 * 13 = 247, which is at
                // least 246, so it is accepted.
                if (!reached) //Check ip we have reached the end !
                    i--;
                else //Ok, set step
                    _steps[i] = step;

            }

            GenerateCollisions(heightmap);
        }

        public void GenerateCollisions(Color[,] heightmap)
        {
            int stepc = (int)Math.Ceiling((double)_end / (double)_startstep);
            _collisions = new float[stepc * stepc];
            for (int x = 0; x < stepc; x++)
                for (int z = 0; z < stepc; z++)
                {
                    float v = heightmap[x * _startstep, z * _startstep].R;
                    _collisions[x * stepc + z] = v;
                }
        }

        /// <summary>
        /// Takes every second height into a 128 x 128 grid (ceil(256 / 2)), stored as x * 128 + z;
        /// GetHeight interpolates between these samples.
        /// </summary>
        public void GenerateCollisions(float[,] heightmap)
        {
            int stepc = (int)Math.Ceiling((double)_end / (double)_startstep);
            _collisions = new float[stepc * stepc];
            for (int x = 0; x < stepc; x++)
                for (int z = 0; z < stepc; z++)
                {
                    float v = heightmap[x * _startstep, z * _startstep];
                    _collisions[x * stepc + z] = v;
                }
        }

        static Random _rand = new Random();

        /// <summary>
        /// Adds 400 billboards as children of this node at random local sample positions, 50 units
        /// above GetHeight at each point. Being children, they take on the node's scale and
        /// position.
        /// </summary>
        public void GenerateTrees()
        {
            for (int i = 0; i < 400; i++)
            {
                int x = _rand.Next(0, _terrainsize);
                int z = _rand.Next(0, _terrainsize);
                Vector3D pos = new Vector3D(x, 1000f, z);
                float h = GetHeight(x, z);
                pos.Y = h + 50;
                var bill = _scene.AddBillboardSceneNode(this, new Dimension2Df(600, 600), -1);
                bill.SetMaterialTexture(0, _driver.GetTexture("tree.png"));
                bill.SetMaterialType(MaterialType.TransparentAlphaChannelRef);
                bill.SetMaterialFlag(MaterialFlag.Lighting, false);
                bill.Position = pos;
            }
        }

        /// <summary>
        /// Replaces the mesh, step, collision and bounds data wholesale without rebuilding
        /// anything; the arrays are kept by reference.
        /// </summary>
        public void LoadMeshBuffers(MeshBuffer[] mbs, int[] steps, float[] collisions, Box3D bbox)
        {
            _mbs = mbs;
            _bbox = bbox;
            _steps = steps;
            _collisions = collisions;
        }

        /// <summary>
        /// The clone shares this node's arrays and mesh buffers instead of copying them, and is
        /// given this node's material.
        /// </summary>
        public ProgressiveTerrainSceneNode Clone(SceneNode parent, SceneManager mgr, GUIEnvironment gui, int id)
        {
            ProgressiveTerrainSceneNode clone = new ProgressiveTerrainSceneNode(parent, mgr, gui, id);
            clone.LoadMeshBuffers(_mbs, _steps, _collisions, _bbox);
            clone.SetMaterial(_mat);
            return clone;
        }

        /// <summary>
        /// Returns the mesh index to draw, or -1 to skip the tile, from the camera position and far
        /// value.
        /// </summary>
        public int GetIndexForCameraPosition(Vector3D pos, float farvalue)
        {
            int length = _mbs.Length;
            // A camera inside the tile's world bounds always gets the finest mesh.
            if (TransformedBoundingBox.IsPointInside(pos))
                return 0;

            double dist = pos.DistanceFromSQ(TerrainCenter);
            // Squared distances are compared throughout, so farvalue is squared too.
            if (dist > NewMath.Sqr(farvalue))
                return -1;
            if (!Program.RealRender)
                return _mbs.Length - 1;
            Vector3D[] result = null;
            // The distance used below is the smaller of the centre distance and the distance to
            // the nearest point GetEdges returns, so a large tile is judged by its closest part.
            TransformedBoundingBox.GetEdges(ref result);
            for (int i = 0; i < result.Length; i++)
            {
                var pt = result[i];
                dist = Math.Min(pos.DistanceFromSQ(pt), dist);
            }
            // Level i is chosen when the distance is under farvalue / (length - i). With 8 levels
            // and a far value of 200000, the bands end at 25000, 28571, 33333, 40000, 50000,
            // 66667, 100000 and 200000. Example: a nearest point 30000 away fails the first two
            // bands and returns 2.
            for (int i = 0; i < length; i++)
            {
                if (dist < NewMath.Sqr(farvalue / (length - i)))
                    return i;
            }
            return length - 1;
        }

        /// <summary>
        /// Centre of the local bounds with Y replaced by the node's Position.Y, then transformed
        /// into world space; it is used for the culling distance and the debug line.
        /// </summary>
        public Vector3D TerrainCenter
        {
            get
            {
                Vector3D c = _bbox.Center;
                c.Y = Position.Y;
                return AbsoluteTransformation.TransformVect(ref c);
            }
        }

        public override Box3D BoundingBox
        {
            get { return _bbox; }
        }

        /// <summary>
        /// Takes local mesh coordinates, divides them by the collision step, and returns
        /// float.MinValue outside cells 0..126 on either axis, i.e. below 0 or at 254 and above.
        /// Inside the grid it uses the same triangle split as the mesh indices, along the diagonal
        /// from (X0+1, Z0) to (X0, Z0+1), and interpolates linearly on that triangle.
        /// </summary>
        public float GetHeight(float x, float z)
        {
            x /= _startstep;
            z /= _startstep;
            float height = float.MinValue;
            int X0 = NewMath.Floor(x);
            int Z0 = NewMath.Floor(z);
            int stepc = (int)Math.Ceiling((double)_end / (double)_startstep);
            if (X0 < 0 || Z0 < 0 || X0 >= stepc - 1 || Z0 >= stepc - 1) return height;
            float h1 = _collisions[X0 * stepc + Z0];
            float h2 = _collisions[(X0 + 1) * stepc + Z0];
            float h3 = _collisions[(X0) * stepc + Z0 + 1];
            float h4 = _collisions[(X0 + 1) * stepc + Z0 + 1];
            float percX = x - X0; //0 to 1
            float percZ = z - Z0;
            float percOX = 1 - percX; //1 to 0
            float percOZ = 1 - percZ;
            // Example: x = 5 and z = 3 give cell (2, 1) with fractions 0.5 and 0.5. Their sum is
            // not below 1, so the far triangle is used: h4 + 0.5 * (h3 - h4) + 0.5 * (h2 - h4).
            if (percX + percZ < 1)
            {
                float xdiff = h2 - h1;
                float zdiff = h3 - h1;
                height = h1 + NewMath.Lerp(0, xdiff, percX) + NewMath.Lerp(0, zdiff, percZ);
            }
            else
            {
                float xdiff = h3 - h4;
                float zdiff = h2 - h4;
                height = h4 + NewMath.Lerp(0, xdiff, percOX) + NewMath.Lerp(0, zdiff, percOZ);
            }
            return height;
        }

        /// <summary>
        /// Converts a world point to local coordinates by rotating X and Z by the node's rotation,
        /// subtracting the absolute position and dividing by the scale. The result is then scaled
        /// back to world height. For the unrotated tiles Main builds, a point 1000 units past a
        /// tile's X origin maps to local x = 1000 / 200 = 5.
        /// </summary>
        public float GetHeight(Vector3D pos)
        {
            Matrix4 rot = new Matrix4();
            rot.RotationDegrees = Rotation;
            Vector3D p = new Vector3D(pos.X, 0, pos.Z);
            p = rot.RotateVect(ref p);
            p -= AbsolutePosition;
            p /= Scale;
            float h = GetHeight(p.X, p.Z);
            // float.MinValue marks a point outside the grid and is passed through unscaled.
            if (h > float.MinValue)
            {
                h *= Scale.Y;
                h += AbsolutePosition.Y;
            }
            return h;
        }

        /// <summary>
        /// Every index returns the same single material, matching MaterialCount of 1.
        /// </summary>
        public override Material GetMaterial(int i)
        {
            return _mat;
        }

        public void SetMaterial(Material mat)
        {
            _mat = mat;
        }

        public override uint MaterialCount
        {
            get { return 1; }
        }

        public override void OnRegisterSceneNode()
        {
            // Hides the label left from an earlier debug frame once debug data is switched off,
            // since Render only ever shows it.
            if (DebugDataVisible == DebugSceneType.DebugNothing && _text.Visible)
            {
                _text.Visible = false;
            }
            if (Visible)
                _scene.RegisterNodeForRendering(this, SceneNodeRenderPass.Solid);
            base.OnRegisterSceneNode();
        }

        public override void Render()
        {
            int index = GetIndexForCameraPosition(_scene.ActiveCamera.AbsolutePosition, _scene.ActiveCamera.FarValue);
            if (index < 0)
            {
                //Out of camera's view
                return;
            }
            // Counted only after the distance check, so the overlay counts the tiles actually
            // drawn.
            Program.TerrainDrawn++;
            _driver.SetTransform(TransformationState.World, AbsoluteTransformation);
            _driver.SetMaterial(GetMaterial(0));
            _driver.DrawMeshBuffer(_mbs[index]);

            if (DebugDataVisible != DebugSceneType.DebugNothing)
            {
                // The world transform is identity here because TransformedBoundingBox and
                // TerrainCenter are already in world space.
                _driver.SetTransform(TransformationState.World, Matrix4.Identity);
                _driver.SetMaterial(_debugMat);
                _driver.Draw3DBox(TransformedBoundingBox, Color.White);
                Line3D line = new Line3D();
                line.Start = TerrainCenter;
                line.End = line.Start;
                line.End.Y = TransformedBoundingBox.MaxEdge.Y;
                _driver.Draw3DLine(line, Color.Red);
                _text.Position = line.End;
                _text.Visible = true;
                // The value labelled Polycount is the vertex count of the chosen buffer.
                _text.Text = "LOD : " + index.ToString() + " - Step Number : " + _steps[index] + " - Polycount : " + _mbs[index].VertexCount;
            }
        }

        /// <summary>
        /// Builds a cSize x cSize vertex grid, where cSize = ceil(256 / step), with vertex (x, z)
        /// at local position (x * step, height, z * step). Example: step 3 gives 86 vertices per
        /// side, the last sample at 255. This overload also smooths the first accepted mesh.
        /// </summary>
        private MeshBuffer GenerateMeshBuffer(Color[,] heightmap, int step, out bool reached)
        {
            MeshBuffer mb = new MeshBuffer(VertexType.Standard);

            uint cSize = (uint)Math.Ceiling((double)_end / (double)step);
            reached = false;

            for (uint x = _start; x < cSize; ++x)
            {
                // Set once any row reaches sample 246 or beyond; LoadHeightMap retries the slot
                // with a larger step when it stays false.
                if (x * step >= _terrainsize - 10)
                    reached = true;
                for (uint z = _start; z < cSize; ++z)
                {
                    float height = heightmap[x * step, z * step].R;
                    // create the vertex
                    Vertex3D currentVertex = new Vertex3D();
                    currentVertex.Position = new Vector3D(x * step, height, z * step);
                    // The last row and column are moved out to 256, so every level of detail
                    // covers the same 0..256 square whatever its step; their heights come from
                    // sample 255.
                    if (x == cSize - 1)
                    {
                        currentVertex.Position = new Vector3D(_terrainsize, heightmap[_terrainsize - 1, z * step].R, currentVertex.Position.Z);
                    }
                    if (z == cSize - 1)
                    {
                        currentVertex.Position = new Vector3D(currentVertex.Position.X, heightmap[x * step, _terrainsize - 1].R, _terrainsize);
                    }
                    // update bounding box
                    _bbox.AddInternalPoint(currentVertex.Position);

                    // add texture coordinates
                    currentVertex.TCoords = new Vector2D(x / ((float)_terrainsize / step), z / ((float)_terrainsize / step));

                    // Index x * cSize + z keeps each z row contiguous. With step 2 the largest
                    // index is 128 * 128 - 1 = 16383, within the ushort range used for indices.
                    mb.SetVertex(x * cSize + z, currentVertex);
                }
            }

#region Smoothing
            if (firststep)
            {
                if (reached)
                {
                    // Each vertex at least 4 from the edges gets the average of its own height and
                    // the 4 x 4 block starting at it, which includes itself again: 17 values in
                    // all. The block lies only at equal or larger indices that this pass has not
                    // yet rewritten, so every average uses unsmoothed heights.
                    uint radius = 4;
                    for (uint i = radius; i < cSize - radius; ++i)
                    {
                        for (uint j = radius; j < cSize - radius; ++j)
                        {
                            uint ptrInd = i * cSize + j;
                            Vertex3D vert = mb.GetVertex(ptrInd);
                            Vector3D pos = vert.Position;
                            int cnt = 1;
                            for (uint xr = 0; xr < radius; ++xr)
                                for (uint zr = 0; zr < radius; ++zr)
                                {
                                    ++cnt;
                                    pos.Y += mb.GetVertex(ptrInd + xr * cSize + zr).Position.Y;
                                }
                            pos.Y /= cnt;
                            vert.Position = pos;
                            mb.SetVertex(ptrInd, vert);
                        }
                    }
                    firststep = false;
                }
            }
#endregion

            // Two triangles per cell. This loop adds (x,z), (x,z-1), (x-1,z) for each vertex not
            // on the first row or column. The next loop adds (x,z), (x,z+1), (x+1,z) for each
            // vertex not on the last. Together they split each cell along the diagonal that
            // GetHeight uses, giving 6 * (cSize - 1)^2 indices.
            uint k = 0u;
            for (uint x = 1u; x < cSize; ++x)
            {
                for (uint z = 1u; z < cSize; ++z)
                {
                    mb.SetIndex(k, (ushort)(x * cSize + z));
                    ++k;
                    mb.SetIndex(k, (ushort)(x * cSize + z - 1));
                    ++k;
                    mb.SetIndex(k, (ushort)(x * cSize + z - cSize));
                    ++k;
                }
            }

            for (uint x = 0u; x < cSize - 1; ++x)
            {
                for (uint z = 0u; z < cSize - 1; ++z)
                {
                    mb.SetIndex(k, (ushort)(x * cSize + z));
                    ++k;
                    mb.SetIndex(k, (ushort)(x * cSize + z + 1));
                    ++k;
                    mb.SetIndex(k, (ushort)(x * cSize + z + cSize));
                    ++k;
                }
            }

            // Raises the bounds 100 units above the current top. Because _bbox is shared by all
            // builds, each build adds another 100.
            _bbox.AddInternalPoint(new Vector3D(0, _bbox.MaxEdge.Y + 100, 0));
            return mb;
        }

        /// <summary>
        /// Same vertex grid, edge stretching and index layout as the Color overload, but reads
        /// heights directly and has no smoothing pass.
        /// </summary>
        private MeshBuffer GenerateMeshBuffer(float[,] heightmap, int step, out bool reached)
        {
            MeshBuffer mb = new MeshBuffer(VertexType.Standard);

            uint cSize = (uint)Math.Ceiling((double)_end / (double)step);
            reached = false;

            for (uint x = _start; x < cSize; ++x)
            {
                // Set once any row reaches sample 246 or beyond; LoadHeightMap retries the slot
                // with a larger step when it stays false.
                if (x * step >= _terrainsize - 10)
                    reached = true;
                for (uint z = _start; z < cSize; ++z)
                {
                    float height = heightmap[x * step, z * step];
                    // create the vertex
                    Vertex3D currentVertex = new Vertex3D();
                    currentVertex.Position = new Vector3D(x * step, height, z * step);
                    if (x == cSize - 1)
                    {
                        currentVertex.Position = new Vector3D(_terrainsize, heightmap[_terrainsize - 1, z * step], currentVertex.Position.Z);
                    }
                    if (z == cSize - 1)
                    {
                        currentVertex.Position = new Vector3D(currentVertex.Position.X, heightmap[x * step, _terrainsize - 1], _terrainsize);
                    }
                    // update bounding box
                    _bbox.AddInternalPoint(currentVertex.Position);

                    // add texture coordinates
                    currentVertex.TCoords = new Vector2D(x / ((float)_terrainsize / step), z / ((float)_terrainsize / step));

                    mb.SetVertex(x * cSize + z, currentVertex);
                }
            }

            uint j = 0u;
            for (uint x = 1u; x < cSize; ++x)
            {
                for (uint z = 1u; z < cSize; ++z)
                {
                    mb.SetIndex(j, (ushort)(x * cSize + z));
                    ++j;
                    mb.SetIndex(j, (ushort)(x * cSize + z - 1));
                    ++j;
                    mb.SetIndex(j, (ushort)(x * cSize + z - cSize));
                    ++j;
                }
            }

            for (uint x = 0; x < cSize - 1; ++x)
            {
                for (uint z = 0; z < cSize - 1; ++z)
                {
                    mb.SetIndex(j, (ushort)(x * cSize + z));
                    ++j;
                    mb.SetIndex(j, (ushort)(x * cSize + z + 1));
                    ++j;
                    mb.SetIndex(j, (ushort)(x * cSize + z + cSize));
                    ++j;
                }
            }

            _bbox.AddInternalPoint(new Vector3D(0, _bbox.MaxEdge.Y + 100, 0));
            return mb;
        }
    }
}
