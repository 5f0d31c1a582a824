using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using IrrlichtNETCP;
using IrrlichtTerrainGenerator;
using Xunit;

namespace OblivionTerrains.Tests
{
    // One class: Program's static fields are shared, so these tests must not run at the same time.
    public class TerrainTests
    {
        IrrlichtDevice _device = new IrrlichtDevice(DriverType.Direct3D9, new Dimension2D(8, 8), 32, false, false, false, false);

        ProgressiveTerrainSceneNode NewTerrain(float[,] heights)
        {
            ProgressiveTerrainSceneNode terrain = new ProgressiveTerrainSceneNode(null, _device.SceneManager, _device.GUIEnvironment, -1);
            terrain.LoadHeightMap(heights);
            return terrain;
        }

        // Flat but for two points of the collision grid: (1, 0) at 40 and (1, 1) at 100.
        static float[,] Heights()
        {
            float[,] heights = new float[256, 256];
            heights[2, 0] = 40;
            heights[2, 2] = 100;
            return heights;
        }

        [Fact]
        public void ProgramGeneratesDrawsAndAnswersKeysUntilEscape()
        {
            // Texture and shader files are looked up by relative name, so the current directory
            // must be the test output folder.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // Six frames of keys: none, R, D, none, W, Escape; the seventh line must be left
            // unread once Escape ends the run.
            Console.SetIn(new StringReader("\nr\nd\n\nw\n\u001b\nnot read\n"));
            typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });

            string[] lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.Equal("Irrlicht Infinite Terrain demo ... generating ... please wait", lines[0]);
            // GetTexture caches by name, so each file should be logged once, in this order.
            Assert.Equal(new[] { "grass.jpg", "rock.jpg", "snow.jpg", "d01.png" }, lines.Where(l => l.StartsWith("Loaded texture: ")).Select(Path.GetFileName));
            Assert.DoesNotContain(lines, l => l.StartsWith("Could not"));
            Assert.Contains("Irrlicht Infinite Terrain demo", lines);
            Match[] frames = lines.Select(l => Regex.Match(l, @"^FPS : \d+ - Polycount : (\d+) - View Distance : (\d+)$")).Where(m => m.Success).ToArray();
            // Group 2 is the view distance: 200000 at first, then 201000 from the frame where R is
            // pressed on.
            Assert.Equal(new[] { "200000", "201000", "201000", "201000", "201000" }, frames.Select(m => m.Groups[2].Value));
            Assert.All(frames, m => Assert.True(int.Parse(m.Groups[1].Value) > 0));
            int displayed = int.Parse(lines.Select(l => Regex.Match(l, @"^Terrains displayed : (\d+)/25$")).First(m => m.Success).Groups[1].Value);
            Assert.InRange(displayed, 1, 25);
            Assert.Contains("LOD : 0 - Step Number : 2 - Polycount : 16384", lines);
            var terrains = (List<ProgressiveTerrainSceneNode>)typeof(Program).GetField("terrains", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // The single W is expected to leave every terrain's material in wireframe.
            Assert.All(terrains, t => Assert.True(t.GetMaterial(0).Wireframe));
            Assert.Equal("not read", Console.In.ReadLine());
        }

        [Fact]
        public void LoadHeightMapBuildsEachLevelOfDetailAndChecksTheSize()
        {
            ProgressiveTerrainSceneNode terrain = NewTerrain(new float[256, 256]);
            _device.SceneManager.AddCameraSceneNode(null).Position = new Vector3D(10, 10, 10);
            _device.SceneManager.DrawAll();
            // Two triangles for each of 127 × 127 cells.
            Assert.Equal(2 * 127 * 127, _device.VideoDriver.PrimitiveCountDrawn);
            Program.RealRender = false;
            _device.SceneManager.ActiveCamera.Position = new Vector3D(300, 0, 300);
            _device.SceneManager.ActiveCamera.FarValue = 1000;
            _device.SceneManager.DrawAll();
            // The driver's count is cumulative, so the far camera's draw adds 2 × 17 × 17
            // triangles onto the first count.
            Assert.Equal(2 * 127 * 127 + 2 * 17 * 17, _device.VideoDriver.PrimitiveCountDrawn);

            Exception e = Assert.Throws<Exception>(() => terrain.LoadHeightMap(new float[256, 128]));
            Assert.Equal("Invalid heightmap size !", e.Message);
        }

        [Fact]
        public void LoadHeightMapOfColorsTakesTheRedChannel()
        {
            Color[,] heightmap = new Color[256, 256];
            for (int x = 0; x < 256; x++)
                for (int z = 0; z < 256; z++)
                    heightmap[x, z] = new Color(255, x / 2 + z / 4, 250, 250);
            ProgressiveTerrainSceneNode terrain = new ProgressiveTerrainSceneNode(null, _device.SceneManager, _device.GUIEnvironment, -1);
            terrain.LoadHeightMap(heightmap);
            // Red is x / 2 + z / 4 in integer division, so (20, 40) gives 10 + 10 = 20, the height
            // expected.
            Assert.Equal(20, terrain.GetHeight(20, 40));
        }

        [Fact]
        public void GetHeightInterpolatesEachTriangleOfACell()
        {
            ProgressiveTerrainSceneNode terrain = NewTerrain(Heights());
            // Cells are 2 units wide, split along the diagonal from (2, 0) to (0, 2): fractions
            // 0.25 and 0.5 sum under 1, giving 0.25 × 40 = 10.
            Assert.Equal(10, terrain.GetHeight(0.5f, 1));
            // Fractions 0.75 and 0.5 sum over 1, so from the far corner: 100 − 0.25 × 100 − 0.5 ×
            // 60 = 45.
            Assert.Equal(45, terrain.GetHeight(1.5f, 1));
            Assert.Equal(float.MinValue, terrain.GetHeight(-1, 0));
            Assert.Equal(float.MinValue, terrain.GetHeight(0, 255));

            terrain.Position = new Vector3D(1000, 10, 2000);
            terrain.Scale = new Vector3D(10, 2, 10);
            // Position and scale are undone first: ((1015 − 1000) / 10, (2010 − 2000) / 10) =
            // (1.5, 1) gives 45, then 45 × 2 + 10 = 100.
            Assert.Equal(100, terrain.GetHeight(new Vector3D(1015, 0, 2010)));
        }

        [Fact]
        public void GetIndexForCameraPositionPicksTheLevelOfDetail()
        {
            ProgressiveTerrainSceneNode terrain = NewTerrain(new float[256, 256]);
            // RealRender is static and kept between tests, so each case sets it first.
            Program.RealRender = true;
            Assert.Equal(0, terrain.GetIndexForCameraPosition(new Vector3D(10, 10, 10), 100));
            Assert.Equal(-1, terrain.GetIndexForCameraPosition(new Vector3D(128, 0, 2000), 1000));
            // 162 from the nearest corner: beyond far / 7, within far / 6.
            Assert.Equal(2, terrain.GetIndexForCameraPosition(new Vector3D(128, 0, 356), 1000));
            Program.RealRender = false;
            Assert.Equal(7, terrain.GetIndexForCameraPosition(new Vector3D(128, 0, 356), 1000));
        }

        [Fact]
        public void GenerateTreesAddsFourHundredBillboards()
        {
            ProgressiveTerrainSceneNode terrain = NewTerrain(new float[256, 256]);
            _device.SceneManager.AddCameraSceneNode(null).Position = new Vector3D(10, 10, 10);
            _device.SceneManager.DrawAll();
            int terrainOnly = _device.VideoDriver.PrimitiveCountDrawn;
            terrain.GenerateTrees();
            _device.SceneManager.DrawAll();
            // The count keeps adding up: the terrain again, plus two triangles for each of the 400
            // billboard quads.
            Assert.Equal(2 * terrainOnly + 400 * 2, _device.VideoDriver.PrimitiveCountDrawn);
        }

        [Fact]
        public void CloneSharesTheTerrain()
        {
            ProgressiveTerrainSceneNode terrain = NewTerrain(Heights());
            ProgressiveTerrainSceneNode clone = terrain.Clone(null, _device.SceneManager, _device.GUIEnvironment, -1);
            Assert.Equal(terrain.BoundingBox, clone.BoundingBox);
            Assert.Equal(45, clone.GetHeight(1.5f, 1));
            Assert.Same(terrain.GetMaterial(0), clone.GetMaterial(0));
        }
    }
}
