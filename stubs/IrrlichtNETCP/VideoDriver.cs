// A stand-in for the Irrlicht .NET CP engine wrapper: a video driver that draws nothing, but counts what it is
// asked to draw and hands shader materials their constants as the engine does.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace IrrlichtNETCP
{
    public enum MaterialType { Solid, TransparentAlphaChannelRef }
    public enum MaterialFlag { Lighting, FogEnable, Wireframe }
    public enum TransformationState { View, World, Projection }
    public enum VertexType { Standard }
    public enum VertexShaderType { VertexShader_2_0 }
    public enum PixelShaderType { PixelShader_2_0 }

    public delegate void OnShaderSetDelegate(MaterialRendererServices services, int userData);

    public class VideoDriver
    {
        IrrlichtDevice _device;
        Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        Matrix4[] _transforms = { new Matrix4(), new Matrix4(), new Matrix4() };
        Material _material = new Material();
        Stopwatch _clock;
        int _frames;
        internal object Fog;

        internal VideoDriver(DriverType type, IrrlichtDevice device)
        {
            DriverType = type;
            _device = device;
            GPUProgrammingServices = new GPUProgrammingServices(device);
        }

        public DriverType DriverType { get; private set; }
        public GPUProgrammingServices GPUProgrammingServices { get; private set; }

        /// <summary>
        /// Triangles drawn since the start.
        /// </summary>
        public int PrimitiveCountDrawn { get; private set; }

        public int FPS
        {
            // Frames ended divided by seconds since the first BeginScene, an average over the
            // whole run; the engine's count covers only recent frames.
            get { return _frames == 0 ? 0 : (int)(_frames / _clock.Elapsed.TotalSeconds); }
        }

        /// <summary>
        /// Loads a texture file from the working directory once; null where there is none.
        /// </summary>
        public Texture GetTexture(string name)
        {
            Texture texture;
            if (_textures.TryGetValue(name, out texture))
                return texture;
            if (!File.Exists(name))
            {
                _device.Log("Could not open file of texture: " + name);
                return null;
            }
            texture = new Texture();
            _textures[name] = texture;
            _device.Log("Loaded texture: " + Path.GetFullPath(name));
            return texture;
        }

        /// <summary>
        /// Only stores the settings; the engine applies this fog to materials with FogEnable set.
        /// </summary>
        public void SetFog(Color color, bool linearFog, float start, float end, float density, bool pixelFog, bool rangeFog)
        {
            Fog = Tuple.Create(color, linearFog, start, end, density, pixelFog, rangeFog);
        }

        /// <summary>
        /// Only starts the clock; nothing is cleared and the color is ignored, unlike the engine.
        /// </summary>
        public void BeginScene(bool backBuffer, bool zBuffer, Color color)
        {
            if (_clock == null)
                _clock = Stopwatch.StartNew();
        }

        public void EndScene()
        {
            _frames++;
        }

        public Matrix4 GetTransform(TransformationState state)
        {
            return _transforms[(int)state];
        }

        public void SetTransform(TransformationState state, Matrix4 matrix)
        {
            _transforms[(int)state] = matrix;
        }

        public void SetMaterial(Material material)
        {
            _material = material;
        }

        /// <summary>
        /// Nothing is drawn, unlike the engine: the material's shader callback runs so its
        /// constants get set, then each three indices count one triangle.
        /// </summary>
        public void DrawMeshBuffer(MeshBuffer mb)
        {
            GPUProgrammingServices.SetConstants(_material.MaterialType);
            PrimitiveCountDrawn += mb.IndexCount / 3;
        }

        /// <summary>
        /// Empty: the engine draws the box outline, while here it is not even counted.
        /// </summary>
        public void Draw3DBox(Box3D box, Color color)
        {
        }

        public void Draw3DLine(Line3D line, Color color)
        {
        }
    }

    public class GPUProgrammingServices
    {
        IrrlichtDevice _device;
        List<KeyValuePair<OnShaderSetDelegate, int>> _shaders = new List<KeyValuePair<OnShaderSetDelegate, int>>();
        MaterialRendererServices _services = new MaterialRendererServices();
        static readonly int _builtInCount = Enum.GetValues(typeof(MaterialType)).Length;

        internal GPUProgrammingServices(IrrlichtDevice device)
        {
            _device = device;
        }

        /// <summary>
        /// Checks both shader files for their entry points; returns the new material type, or -1.
        /// </summary>
        public int AddHighLevelShaderMaterialFromFiles(string vertexShaderFile, string vertexEntry, VertexShaderType vertexType,
            string pixelShaderFile, string pixelEntry, PixelShaderType pixelType, OnShaderSetDelegate callback, MaterialType baseMaterial, int userData)
        {
            if (!HasEntryPoint(vertexShaderFile, vertexEntry) || !HasEntryPoint(pixelShaderFile, pixelEntry))
                return -1;
            _shaders.Add(new KeyValuePair<OnShaderSetDelegate, int>(callback, userData));
            return _builtInCount + _shaders.Count - 1;
        }

        bool HasEntryPoint(string file, string entry)
        {
            if (!File.Exists(file))
                _device.Log("Could not open shader file: " + file);
            else if (Regex.IsMatch(File.ReadAllText(file), @"\b" + entry + @"\s*\("))
                return true;
            else
                _device.Log("Could not find shader entry point " + entry + " in " + file);
            return false;
        }

        internal void SetConstants(MaterialType type)
        {
            int i = (int)type - _builtInCount;
            if (i >= 0 && i < _shaders.Count)
                _shaders[i].Key(_services, _shaders[i].Value);
        }
    }

    /// <summary>
    /// Keeps the shader constants by name.
    /// </summary>
    public class MaterialRendererServices
    {
        internal Dictionary<string, float[]> Constants = new Dictionary<string, float[]>();

        public void SetVertexShaderConstant(string name, float[] value)
        {
            Constants[name] = value;
        }

        public void SetVertexShaderConstant(string name, float value)
        {
            Constants[name] = new float[] { value };
        }

        public void SetPixelShaderConstant(string name, float value)
        {
            Constants[name] = new float[] { value };
        }
    }

    public class Material
    {
        public bool Lighting = true;
        public bool FogEnable;
        public bool Wireframe;
        public MaterialType MaterialType;
        public Texture[] Textures = new Texture[4];
    }

    public class Texture
    {
    }

    public struct Vertex3D
    {
        public Vector3D Position;
        public Vector2D TCoords;
    }

    public class MeshBuffer
    {
        List<Vertex3D> _vertices = new List<Vertex3D>();
        List<ushort> _indices = new List<ushort>();

        public MeshBuffer(VertexType type)
        {
        }

        public uint VertexCount
        {
            get { return (uint)_vertices.Count; }
        }

        internal int IndexCount
        {
            get { return _indices.Count; }
        }

        public Vertex3D GetVertex(uint i)
        {
            return _vertices[(int)i];
        }

        public void SetVertex(uint i, Vertex3D vertex)
        {
            Grow(_vertices, i);
            _vertices[(int)i] = vertex;
        }

        public void SetIndex(uint i, ushort index)
        {
            Grow(_indices, i);
            _indices[(int)i] = index;
        }

        static void Grow<T>(List<T> list, uint i)
        {
            while (list.Count <= i)
                list.Add(default(T));
        }
    }
}
