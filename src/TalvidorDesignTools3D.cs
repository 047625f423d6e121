/*
 * Sends 3D parts as STL meshes: breps and meshes are sorted into thickness groups by snapping each
 * part's height to a listed thickness, and parts that do not match are dropped. For each thickness
 * in TalvidorDesignToolsUtility.thicknessList, breps with a bottom surface are meshed and added to
 * that group's meshes. Each mesh is then briefly added to the document, selected, exported to a
 * temporary STL file with Rhino's scripted Export command, and deleted. The file bytes go into the
 * job as Base64, and the job is serialized and sent once per non-empty thickness.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;

namespace AlvoZo
{
    class TalvidorDesignTools3D
    {
        public static bool debug = false;
        public static string debugPath = @"C:\Users\user\Desktop\test.json";

        private RhinoDoc doc;

        private double binX;
        private double binY;
        /// <summary>
        /// Maximum mesh edge length used when breps are meshed.
        /// </summary>
        private double res;
        private List<Brep> breps = new List<Brep>();
        private List<Mesh> meshes = new List<Mesh>();

        public TalvidorDesignTools3D( RhinoDoc _doc, List<Brep> _breps, List<Mesh> _meshes, double _binX, double _binY, double _res )
        {
            doc = _doc;
            breps = _breps;
            meshes = _meshes;

            binX = _binX;
            binY = _binY;
            res = _res;
        }

        public void Run()
        {
            // Clears the selection so that the scripted export below sees only the temporary mesh
            // that gets selected.
            doc.Objects.UnselectAll();


            var brepHeights = new Dictionary<int, List<Brep>>();

            for(int i = 0; i < breps.Count; i++)//each joinned brep
            {
                Brep brep = breps[i];
                // Heights that GetNextListedHeight returns as -1 are dropped, so those parts are not
                // sent at all.
                int height = TalvidorDesignToolsUtility.GetNextListedHeight( TalvidorDesignToolsUtility.GetBrepHeight( brep, true ) );

                if(height != -1)
                {
                    if(!brepHeights.ContainsKey( height ))
                    {
                        brepHeights.Add( height, new List<Brep>() );
                    }
                    brepHeights[height].Add( brep );
                }

            }

            var meshHeights = new Dictionary<int, List<Mesh>>();
            for(int i = 0; i < meshes.Count; i++)
            {
                var mesh = meshes[i];
                int height = TalvidorDesignToolsUtility.GetNextListedHeight( TalvidorDesignToolsUtility.GetMeshHeight( mesh ) );

                if(height != -1)
                {
                    if(!meshHeights.ContainsKey( height ))
                    {
                        meshHeights.Add( height, new List<Mesh>() );
                    }
                    meshHeights[height].Add( mesh );
                }
            }

            // Thicknesses follow the order of thicknessList; groups with neither breps nor meshes
            // send nothing.
            foreach(var thickness in TalvidorDesignToolsUtility.thicknessList)
            {
                var breps = new List<Brep>();
                if(brepHeights.ContainsKey( thickness ))
                {
                    breps = brepHeights[thickness];
                }

                // When the group exists this is the same list stored in meshHeights, so brep
                // meshes appended below are added to that stored list.
                var meshes = new List<Mesh>();
                if(meshHeights.ContainsKey( thickness ))
                {
                    meshes = meshHeights[thickness];
                }

                List<TalvidorBin> bins = new List<TalvidorBin>();
                TalvidorBin talvidorBin = new TalvidorBin( Convert.ToInt32( binX ), Convert.ToInt32( binY ), 1000 );
                bins.Add( talvidorBin );

                string json = "";
                TalvidorPath talvidorPath = new TalvidorPath( new List<TalvidorPathItem>(), bins, talvidorBin, thickness );

                for(int i = 0; i < breps.Count; i++)//required panel count for the specific panel thickness
                {
                    Brep brep = breps[i];
                    List<Brep> joinnedBreps = new List<Brep>();
                    List<double> crvDeepnesses = new List<double>();

                    // The bottom surface only decides whether the brep is used; the whole brep is
                    // meshed, not the bottom face.
                    var bottomBrep = TalvidorDesignToolsUtility.GetBottomSurface( doc, brep, out joinnedBreps, out crvDeepnesses );

                    if(bottomBrep != null)
                    {
                        // Density 1 and minimum edge length 0.001, with the edge length capped by
                        // res.
                        var meshParam = new MeshingParameters( 1, 0.001 );
                        meshParam.MaximumEdgeLength = res;
                        meshParam.GridAspectRatio = 6;
                        meshParam.GridAngle = 0;
                        meshParam.RefineGrid = false;
                        meshParam.SimplePlanes = true;
                        meshParam.JaggedSeams = false;
                        var mesh = new Mesh();
                        // CreateFromBrep yields a set of meshes that are appended into one mesh,
                        // so each brep becomes a single STL.
                        foreach(var m in Mesh.CreateFromBrep( brep, meshParam ))
                        {
                            mesh.Append( m );
                        }
                        meshes.Add( mesh );

                    }




                }
                    if(meshes.Count != 0)
                    {
                    for(int i = 0; i < meshes.Count; i++)
                    {
                        TalvidorPathItem talvidorPathItem = new TalvidorPathItem("", "", 1, new double[] { 0, 0, 0 }, 70, 0);

                        var mesh = meshes[i];

                        // Uses the active document from here on instead of the doc field.
                        var doc = Rhino.RhinoDoc.ActiveDoc;

                        var id = doc.Objects.AddMesh( mesh );
                        doc.Objects.Select( id );

                        // All items of a thickness share one file name, so each export replaces
                        // the previous file, which has already been read into Base64.
                        string path = Path.Combine( Path.GetTempPath(), "tempfile" + thickness.ToString() + ".stl" );
                        // Exports the current selection, which is only the mesh just added, and
                        // accepts the default options with Enter.
                        RhinoApp.RunScript( "_-Export \"" + path + "\" _Enter", false );

                        // The temporary mesh is removed right after export, so the document is
                        // left as it was before.
                        doc.Objects.Delete( id, true );

                        string stlBase64 = Convert.ToBase64String( File.ReadAllBytes( path ) );

                        // Each item holds exactly one STL, tagged with the mesh's index in this
                        // group.
                        talvidorPathItem.stl.Add( new TalvidorSTL( i, stlBase64 ) );
                        talvidorPath.paths.Add( talvidorPathItem );

                    }

                    // Serialized once per thickness, after every mesh in the group has been
                    // exported.
                    json = Newtonsoft.Json.JsonConvert.SerializeObject(talvidorPath);
                        if(debug)
                        {
                            if(File.Exists( debugPath ))
                            {
                                File.Delete( debugPath );
                            }
                            using(var sw = File.CreateText( debugPath ))
                            {
                                sw.WriteLine( json );
                                sw.Flush();
                            }
                        }

                    TalvidorDesignToolsUtility.OpenTalvidor( json, 8002 );
                }



            }




        }



    }
}
