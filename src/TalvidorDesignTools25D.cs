/*
 * Groups the solid panels passed in by their rounded bounding-box height, then builds one cutting
 * job per height, thickest first, and sends each as JSON through
 * TalvidorDesignToolsUtility.OpenTalvidor. Each brep is reduced to its bottom surface, whose outer
 * and inner polylines become the part outline. The joined faces returned alongside it become
 * pockets with their own depths. Free curves and text-dot labels become open engraving paths.
 * Breps, curve lists and text dots are matched by list index throughout, so the three input lists
 * must stay aligned.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using Rhino.UI;

namespace AlvoZo
{
    class TalvidorDesignTools25D
    {
        /// <summary>
        /// When true, every serialized job is also written to debugPath before it is sent,
        /// replacing any earlier dump.
        /// </summary>
        public static bool debug = false;
        public static string debugPath = @"Z:\Desktop\test.json";

        private RhinoDoc doc;

        private double binX;
        private double binY;
        private double crvDeepness;
        private List<Brep> breps = new List<Brep>();
        /// <summary>
        /// One curve list per brep, paired by index with breps; it is only used when its count
        /// equals the brep count.
        /// </summary>
        private List<List<Curve>> crvs = new List<List<Curve>>();
        /// <summary>
        /// Paired by index with breps and read for every brep, so it needs at least as many entries
        /// as breps; individual entries may be null.
        /// </summary>
        private List<TextDot> textDots = new List<TextDot>();

        /// <summary>
        /// Links each brep to its document object so that Run can read its name, layer and display
        /// color; breps without an entry are exported with empty name and layer.
        /// </summary>
        private Dictionary<Brep, ObjRef> brepAndObjDict = new Dictionary<Brep, ObjRef>();

        public TalvidorDesignTools25D( RhinoDoc _doc, List<Brep> _breps,
            List<List<Curve>> _crvs, List<TextDot> _textDots,
            double _binX, double _binY, double _crvDeepness,
            Dictionary<Brep, ObjRef> _brepAndObjDict )
        {
            doc = _doc;
            breps = _breps;
            crvs = _crvs;
            textDots = _textDots;

            binX = _binX;
            binY = _binY;
            crvDeepness = _crvDeepness;

            brepAndObjDict = _brepAndObjDict;

        }

        public void Run()
        {
            // Three parallel groupings keyed by rounded height; inside one key, position i in each
            // list refers to the same brep.
            var materialDict = new Dictionary<int, List<Brep>>();
            var crvMaterialDict = new Dictionary<int, List<List<Curve>>>();
            var textDotMaterialDict = new Dictionary<int, List<TextDot>>();

            try
            {
                for(int i = 0; i < breps.Count; i++)
                {
                    var brep = breps[i];
                    BoundingBox boundingBox = brep.GetBoundingBox( true );
                    // Thickness is the bounding-box Z extent rounded with Math.Round's default
                    // banker's rounding, e.g. Z from 0 to 17.6 gives 18, and a 12.5 extent gives
                    // 12.
                    int height = Convert.ToInt32( Math.Round( boundingBox.Max.Z - boundingBox.Min.Z ) );
                    if(!materialDict.ContainsKey( height ))
                    {
                        materialDict.Add( height, new List<Brep>() );
                    }
                    materialDict[height].Add( brep );

                    if(!crvMaterialDict.ContainsKey( height ))
                    {
                        crvMaterialDict.Add( height, new List<List<Curve>>() );
                    }
                    // If curve and brep counts differ, an empty list is added instead, so that
                    // crvs[i] stays aligned with breps[i] inside the height group.
                    if(crvs.Count == breps.Count)
                    {
                        var crvList = crvs[i];
                        crvMaterialDict[height].Add( crvList );
                    }
                    else
                    {
                        crvMaterialDict[height].Add( new List<Curve>() );
                    }

                    if(!textDotMaterialDict.ContainsKey( height ))
                    {
                        textDotMaterialDict.Add( height, new List<TextDot>() );
                    }
                    textDotMaterialDict[height].Add( textDots[i] );
                }
            }
            catch(Exception ex)
            {
                // Shows the exception text in a dialog; processing then continues with whatever
                // groups were filled before the failure.
                Dialogs.ShowMessage( "部材の厚さを取得できませんでした。\n" + ex.ToString(), "エラー" );
            }


            // Heights are visited in descending order, e.g. keys 9, 18 and 12 give jobs for 18,
            // then 12, then 9.
            foreach(var height in materialDict.Keys.OrderBy( val => val ).Reverse().ToList())
            {
                var breps = materialDict[height];
                var crvs = crvMaterialDict[height];
                var textDots = textDotMaterialDict[height];

                List<TalvidorBin> bins = new List<TalvidorBin>();
                // The bin size is rounded to whole units with Convert.ToInt32, which also uses
                // banker's rounding.
                TalvidorBin talvidorBin = new TalvidorBin( Convert.ToInt32( binX ), Convert.ToInt32( binY ), 1000 );
                bins.Add( talvidorBin );

                string json = "";
                // One job collects every panel of this thickness and carries the single bin as
                // both the bin list and the current bin.
                TalvidorPath talvidorPath = new TalvidorPath( new List<TalvidorPathItem>(), bins, talvidorBin, height );



                try
                {

                    for(int i = 0; i < breps.Count; i++)//required panel count for the specific panel thickness
                    {
                        Brep brep = breps[i];
                        var crvList = crvs[i];

                        string panel_name = "";
                        string panel_layer = "";
                        string panel_materialAndLayer = "";
                        Color panel_color = Color.White;
                        string panel_colorStr = "ffffffff";

                        // Only breps that have a document reference get a name, layer and color;
                        // the rest keep the defaults above.
                        if(brepAndObjDict.ContainsKey( brep ))
                        {
                            ObjRef objRef = brepAndObjDict[brep];
                            // Layers and materials are looked up in the active document rather
                            // than in the doc field.
                            RhinoDoc rhinoDoc = RhinoDoc.ActiveDoc;
                            RhinoObject rhinoObject = objRef.Object();

                            if(rhinoObject != null)
                            {
                                panel_name = rhinoObject.Name;// .rhino object name
                                ObjectAttributes oa = rhinoObject.Attributes;

                                if(oa.LayerIndex >= 0)
                                {
                                    panel_layer = rhinoDoc.Layers[oa.LayerIndex]?.Name;
                                }
                                panel_layer = rhinoDoc.Layers[oa.LayerIndex].Name;

                                // The color is taken from the layer, the render material's diffuse
                                // color, or the object itself, according to the object's color
                                // source.
                                if(oa.ColorSource == ObjectColorSource.ColorFromLayer)
                                {
                                    panel_color = rhinoDoc.Layers[oa.LayerIndex].Color;
                                }
                                else if(oa.ColorSource == ObjectColorSource.ColorFromMaterial)
                                {
                                    int matIndex = rhinoObject.Attributes.MaterialIndex;
                                    panel_color = rhinoDoc.Materials[matIndex].DiffuseColor;
                                }
                                else
                                {
                                    panel_color = oa.ObjectColor;
                                }
                            }
                        }




                        // Colors that carry a name (known colors, including the Color.White
                        // default, or hex names of ARGB colors) use that name; the else branch
                        // formats ToArgb as eight lowercase hex digits, e.g. opaque red gives
                        // "ffff0000".
                        if(!string.IsNullOrEmpty( panel_color.Name ) && panel_color.Name != "0")
                        {
                            panel_colorStr = panel_color.Name;
                        }
                        else
                        {
                            panel_colorStr = string.Format( "{0:X8}", (panel_color.ToArgb()) );
                            panel_colorStr = panel_colorStr.ToLower();
                        }
                        // Produces a "layer,#color" string such as "Wood,#ff336699".
                        panel_materialAndLayer = panel_layer + ",#" + panel_colorStr;

                        TextDot textDot = textDots[i];
                        List<Brep> joinnedBreps = new List<Brep>();
                        List<double> crvDeepnesses = new List<double>();

                        // Returns the panel's bottom face plus two index-paired lists: joined face
                        // breps and their pocket depths. A null result skips the brep entirely, so
                        // it never reaches the job.
                        Brep bottomBrep = TalvidorDesignToolsUtility.GetBottomSurface( doc, brep, out joinnedBreps, out crvDeepnesses );

                        if(bottomBrep != null)
                        {
                            // The last flag selects the list used as the outer boundary (true) or
                            // the list of holes (false).
                            List<PolylineCurve> outerOutlines = TalvidorDesignToolsUtility.GetPolylineCurvesFromBrep( bottomBrep, false, true );
                            List<PolylineCurve> innerOutlines = TalvidorDesignToolsUtility.GetPolylineCurvesFromBrep( bottomBrep, false, false );
                            if(outerOutlines.Count < 1)
                            {
                                Dialogs.ShowMessage( "Cannot extract outlines.", "Error" );
                                // This leaves Run altogether, so this and every remaining thinner
                                // group are not sent.
                                return;
                            }

                            // The item carries the panel name and the layer-and-color string; its
                            // other arguments are fixed for every panel.
                            TalvidorPathItem talvidorPathItem = new TalvidorPathItem( panel_name, panel_materialAndLayer, 1, new double[ 3 ] { 0, 0, 0 }, 70, 0 );

                            // Only the first outer polyline becomes the part outline.
                            PolylineCurve outerOutline = outerOutlines[0];
                            for(int ii = 0; ii < outerOutline.PointCount; ii++)
                            {
                                Point3d point = outerOutline.Point( ii );
                                TalvidorCoord coord = new TalvidorCoord( point.X, point.Y );

                                // Points other than the first that lie within 0.1 of the start are
                                // dropped; this removes a closed polyline's repeated end point,
                                // e.g. a rectangle stored as 5 points yields 4 coordinates.
                                if(ii != 0 && point.DistanceTo( outerOutline.Point( 0 ) ) < 0.1)
                                {
                                    continue;
                                }
                                else
                                {
                                    talvidorPathItem.ex_path.Add( coord );
                                }
                            }

                            for(int ii = 0; ii < innerOutlines.Count; ii++)
                            {
                                PolylineCurve curve = innerOutlines[ii];

                                // The new hole list is added first so that in_paths.Count - 1
                                // below addresses it.
                                talvidorPathItem.in_paths.Add( new List<TalvidorCoord>() );
                                for(int j = 0; j < curve.PointCount; j++)
                                {
                                    Point3d point = curve.Point( j );
                                    TalvidorCoord coord = new TalvidorCoord( point.X, point.Y );

                                    if(j != 0 && point.DistanceTo( curve.Point( 0 ) ) < 0.1)
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        talvidorPathItem.in_paths[talvidorPathItem.in_paths.Count - 1].Add( coord );
                                    }
                                }
                            }


                            for(int ii = 0; ii < crvDeepnesses.Count; ii++)
                            {
                                var crvDeepness = crvDeepnesses[ii];
                                var joinnedBrep = joinnedBreps[ii];
                                // Faces under 1 square unit, or with no outline, are skipped
                                // before their depth is recorded, which keeps po_deepness and
                                // pocket index-aligned.
                                if(joinnedBrep.GetArea() < 1)
                                {
                                    continue;
                                }
                                List<PolylineCurve> joinnedBrepOutlines = TalvidorDesignToolsUtility.GetPolylineCurvesFromBrep( joinnedBrep, false, true );
                                if(joinnedBrepOutlines.Count < 1)
                                {
                                    continue;
                                }
                                // The depth is added here and the matching pocket at the end of
                                // this iteration, so both lists grow together.
                                talvidorPathItem.po_deepness.Add( crvDeepness );

                                PolylineCurve joinnedBrepOuter = joinnedBrepOutlines[0];
                                TalvidorPocketPath talvidorPocketPath = new TalvidorPocketPath();

                                for(int j = 0; j < joinnedBrepOuter.PointCount; j++)
                                {
                                    Point3d point = joinnedBrepOuter.Point( j );
                                    TalvidorCoord coord = new TalvidorCoord( point.X, point.Y );

                                    if(j != 0 && point.DistanceTo( joinnedBrepOuter.Point( 0 ) ) < 0.1)
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        talvidorPocketPath.ex_pocket.Add( coord );
                                    }
                                }

                                var joinnedBrepInners = TalvidorDesignToolsUtility.GetPolylineCurvesFromBrep( joinnedBrep, false, false );
                                for(int j = 0; j < joinnedBrepInners.Count; j++)
                                {
                                    PolylineCurve curve = joinnedBrepInners[j];

                                    talvidorPocketPath.in_pocket.Add( new List<TalvidorCoord>() );
                                    for(int jj = 0; jj < curve.PointCount; jj++)
                                    {
                                        Point3d point = curve.Point( jj );
                                        TalvidorCoord coord = new TalvidorCoord( point.X, point.Y );

                                        if(jj != 0 && point.DistanceTo( curve.Point( 0 ) ) < 0.1)
                                        {
                                            continue;
                                        }
                                        else
                                        {
                                            talvidorPocketPath.in_pocket[talvidorPocketPath.in_pocket.Count - 1].Add( coord );
                                        }
                                    }
                                }

                                talvidorPathItem.pocket.Add( talvidorPocketPath );

                            }

                            // Each free curve becomes an open single path; unlike outlines, no end
                            // point is removed.
                            foreach(var crv in crvList)
                            {
                                List<TalvidorCoord> crvCoords = new List<TalvidorCoord>();
                                var crvOutline = TalvidorDesignToolsUtility.ConvertToPolyline( crv );
                                // Every free curve uses the class-wide depth; the rounding below
                                // keeps two decimals, e.g. 3.14159 becomes 3.14.
                                double crvDeepness = this.crvDeepness;

                                for(int j = 0; j < crvOutline.PointCount; j++)
                                {
                                    Point3d point = crvOutline.Point( j );
                                    TalvidorCoord coord = new TalvidorCoord( point.X, point.Y );
                                    crvCoords.Add( coord );
                                }
                                talvidorPathItem.single_paths.Add( crvCoords );
                                talvidorPathItem.single_deepness.Add( Math.Round( crvDeepness * 100 ) / 100 );
                            }

                            if(textDot != null)
                            {
                                Point3d point = textDot.Point;
                                // The label is flattened to Z = 0 so that its outline curves lie
                                // in the cutting plane.
                                point.Z = 0;

                                NameFont nameFont = new NameFont( textDot.Text, point, 1, 10, 0, 6.35, "Comfortaa" );

                                string warningMsg = "";
                                var textOutlines = nameFont.GetPaths( out warningMsg );

                                foreach(var curve in textOutlines)//each polyline
                                {
                                    List<TalvidorCoord> textcurveCoord = new List<TalvidorCoord>();
                                    // Text outlines are always cut at a fixed depth of 1.
                                    double crvDeepness = 1;

                                    for(int j = 0; j < curve.PointCount; j++)
                                    {
                                        Point3d point2 = curve.Point( j );
                                        TalvidorCoord coord = new TalvidorCoord( point2.X, point2.Y );
                                        textcurveCoord.Add( coord );
                                    }
                                    talvidorPathItem.single_paths.Add( textcurveCoord );
                                    talvidorPathItem.single_deepness.Add( Math.Round( crvDeepness * 100 ) / 100 );
                                }

                            }



                            // Items are only added after the outline, pockets, curves and text
                            // have all been built.
                            talvidorPath.paths.Add( talvidorPathItem );

                        }

                    }



                }
                catch(Exception ex)
                {
                    Dialogs.ShowMessage( "パスが作れませんでした。\n" + ex.ToString(), "エラー" );
                    // The paths of this thickness are incomplete, so they are not sent.
                    continue;
                }



                // The whole job for this thickness is serialized with Newtonsoft.Json.
                json = Newtonsoft.Json.JsonConvert.SerializeObject( talvidorPath );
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

                // One job is sent per thickness group, in the descending order chosen above.
                TalvidorDesignToolsUtility.OpenTalvidor( json, 8002 );

            }

        }



        /// <summary>
        /// Resolves the same name, layer name and display color that Run reads inline, using the
        /// given document and the same three color sources.
        /// </summary>
        void getPanelProperties(RhinoDoc doc, ObjRef objRef, out string panel_name, out string panel_layer, out Color panel_color)
        {
            RhinoObject ro = objRef.Object();
            if(ro != null)
            {
                panel_name = ro.Name;// .rhino object name
            }
            else
            {
                panel_name = "";
            }

            ObjectAttributes oa = ro.Attributes;

            if(oa.LayerIndex >= 0)
            {
                Layer layer = doc.Layers[oa.LayerIndex];
                panel_layer = layer?.Name;
            }
            else
            {
                panel_layer = "";
            }

            if(oa.ColorSource == ObjectColorSource.ColorFromLayer)
            {
                panel_color = doc.Layers[oa.LayerIndex].Color;
            }
            else if(oa.ColorSource == ObjectColorSource.ColorFromMaterial)
            {
                int matIndex = ro.Attributes.MaterialIndex;
                panel_color = doc.Materials[matIndex].DiffuseColor;
            }
            else
            {
                panel_color = oa.ObjectColor;
            }

        }






    }
}
