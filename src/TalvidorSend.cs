/*
 * Turns the panels on each sheet into one JSON job and passes it to
 * TalvidorDesignToolsUtility.OpenTalvidor. The constructor only stores the caller's per-sheet
 * dictionaries, so Run must be called afterwards. For each panel, Run takes the bottom face's
 * outer and inner outlines, its pockets with their depths, nearby 3D curves and tab points. Each
 * of these becomes a TalvidorPathItem2 in coordinates relative to its sheet's position. Screw
 * points, hole points and sheet labels are added per sheet, then everything is serialized
 * together. Matched tab points and 3D curves are removed from the caller's lists as they are
 * assigned.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.UI;
using Eto.Forms;
using System.Linq;
using Newtonsoft.Json;
using System.IO;
using System.Security.Policy;
using Point = Rhino.Geometry.Point;

namespace AlvoZo
{
    /// <summary>
    /// Holds one send job. The dictionaries are keyed by sheet index, and that key is also used to
    /// look up sheets.positions.
    /// </summary>
    class TalvidorSend
    {
        /// <summary>
        /// When true, Run also writes the serialized JSON to debugPath, replacing any file already
        /// there.
        /// </summary>
        public static bool debug = false;
        public static string debugPath = @"C:\Users\user\Desktop\test.json";

        RhinoDoc doc;
        Sheets sheets;

        /// <summary>
        /// These initializers are replaced by the constructor's arguments, so the lists Run changes
        /// belong to the caller.
        /// </summary>
        Dictionary<int, List<Brep>> brepsInSheets = new Dictionary<int, List<Brep>>();
        Dictionary<int, List<Point>> tabsInSheets = new Dictionary<int, List<Point>>();
        Dictionary<int, List<Point>> screwPtsInSheets = new Dictionary<int, List<Point>>();
        Dictionary<int, List<Point>> holePtsInSheets = new Dictionary<int, List<Point>>();
        Dictionary<int, List<Curve>> crvsInSheets = new Dictionary<int, List<Curve>>();
        double thickness;
        Dictionary<Brep, ObjRef> brepAndObjRef = new Dictionary<Brep, ObjRef>();
        Dictionary<int, string> sheetAndLabel = new Dictionary<int, string>();

        /// <summary>
        /// Keeps each argument by reference with no copying or checks. Run later removes assigned
        /// entries from the tab and curve lists inside _tabsInSheets and _crvsInSheets.
        /// </summary>
        public TalvidorSend(RhinoDoc _doc, Dictionary<int, List<Brep>> _brepsInSheets, Dictionary<int, List<Point>> _tabsInSheets, Dictionary<int, List<Point>> _screwPtsInSheets, Dictionary<int, List<Point>> _holePtsInSheets, Dictionary<int, List<Curve>> _crvsInSheets, Sheets _sheets, double _thickness, Dictionary<Brep, ObjRef> _brepAndObjRef, Dictionary<int, string> _sheetAndLabel)
        {
            doc = _doc;
            brepsInSheets = _brepsInSheets;
            tabsInSheets = _tabsInSheets;
            screwPtsInSheets = _screwPtsInSheets;
            holePtsInSheets = _holePtsInSheets;
            crvsInSheets = _crvsInSheets;
            sheets = _sheets;
            thickness = _thickness;
            brepAndObjRef = _brepAndObjRef;
            sheetAndLabel = _sheetAndLabel;
        }

        /// <summary>
        /// Works through every sheet and every brep on it, one at a time. If any processed panel
        /// has no exterior outline, a message is shown and the method returns before anything is
        /// serialized or sent.
        /// </summary>
        public void Run()
        {
            doc.Objects.UnselectAll();

            List<TalvidorBin> bins = new List<TalvidorBin>();
            // Only one bin is sent, sized from the sheet dimensions. Convert.ToInt32 rounds to the
            // nearest integer and takes the even one on a .5 tie, so 1220.5 becomes 1220.
            TalvidorBin bin = new TalvidorBin(Convert.ToInt32(sheets.xSize), Convert.ToInt32(sheets.ySize), 1000);
            bins.Add(bin);

            // The material is built from fixed constructor values and does not depend on the
            // document.
            TalvidorMaterial talvidorMaterial = new TalvidorMaterial(1, 4000, 75, 25, 18000);

            List<TalvidorPathItem2> talvidorPathList = new List<TalvidorPathItem2>();

            foreach (KeyValuePair<int, List<Brep>> keyValue in brepsInSheets)
            {
                // Every coordinate sent for this sheet has this position subtracted from X and Y.
                // For example, a point at (1500, 300) on a sheet placed at (1220, 0) becomes (280,
                // 300).
                Point3d position = sheets.positions[keyValue.Key];
                List<Curve> crvs = new List<Curve>();
                // A sheet with no curves or no tabs gets a fresh empty list. Otherwise the list is
                // the caller's own, so removals below change the dictionary's contents.
                if (crvsInSheets.ContainsKey(keyValue.Key))
                {
                    crvs = crvsInSheets[keyValue.Key];
                }
                List<Point> tabs = new List<Point>();
                if (tabsInSheets.ContainsKey(keyValue.Key))
                {
                    tabs = tabsInSheets[keyValue.Key];
                }

                foreach (Brep brep in keyValue.Value)
                {
                    List<Brep> topArea = new List<Brep>();
                    List<double> topAreaDepth = new List<double>();
                    // Returns the bottom face together with matching lists of top areas and their
                    // depths, which are paired by index in the pocket loop further down.
                    Brep bottomBrep = TalvidorDesignToolsUtility.GetBottomSurface(doc, brep, out topArea, out topAreaDepth);

                    // A brep with no bottom surface is skipped without a message, and no path item
                    // is made for it.
                    if (bottomBrep != null)
                    {
                        List<PolylineCurve> bottomOutline = TalvidorDesignToolsUtility.GetPolylineCurvesFromBrep(bottomBrep, true, true);
                        Brep.CreatePlanarBreps(bottomOutline, 0.01);
                        
                        List<PolylineCurve> exterior = TalvidorDesignToolsUtility.GetPolylineCurvesFromBrep(bottomBrep, false, true);
                        List<PolylineCurve> interior = TalvidorDesignToolsUtility.GetPolylineCurvesFromBrep(bottomBrep, false, false);
                        
                        // Only exterior[0] is used as the outline, so a missing one stops the
                        // whole send.
                        if (exterior.Count < 1)
                        {
                            Dialogs.ShowMessage(TalvidorToolsPlugin.GetLocalizedString("SendOutlineExtractionError"), TalvidorToolsPlugin.GetLocalizedString("ErrorMessage"));
                            return;
                        }

                        string panelName = "";
                        string panelLayer = "";
                        string panelMaterialAndLayer = "";
                        Color panelClr = Color.White;
                        // Panels with no ObjRef entry are sent with an empty name and layer and
                        // the default white colour.
                        if (brepAndObjRef.ContainsKey(brep))
                        {
                            ObjRef objRef = brepAndObjRef[brep];
                            RhinoDoc doc = RhinoDoc.ActiveDoc;
                            getPanelProperties(doc, objRef, out panelName, out panelLayer, out panelClr);
                        }

                        // When no properties were found, the colour stays White, whose Name is
                        // non-empty. In that case the label becomes the empty layer followed by
                        // ",#White".
                        if (!string.IsNullOrEmpty(panelClr.Name))
                        {
                            // If the layer name came back null, the concatenation treats it as
                            // empty, so the label starts with ",#".
                            panelMaterialAndLayer = panelLayer + ",#" + panelClr.Name;
                        }

                        // The sheet key is stored on each path item, which ties the panel's
                        // coordinates to the sheet offset used below.
                        TalvidorPathItem2 talvidorPathItem = new TalvidorPathItem2(panelName, panelMaterialAndLayer, 1, new double[3] { 0, 0, 0 }, 70, 0, keyValue.Key);

                        PolylineCurve exteriorCrv = exterior[0];
                        for (int i = 0; i < exteriorCrv.PointCount; i++)
                        {
                            Point3d pt = exteriorCrv.Point(i);
                            TalvidorCoord coord = new TalvidorCoord(pt.X - position.X, pt.Y - position.Y);
                            // Any point within 0.1 of the outline's first point is skipped, apart
                            // from the first point itself. For a closed polyline whose last point
                            // repeats the first, five points give four coordinates.
                            if (i == 0 || (pt.DistanceTo(exteriorCrv.Point(0)) >= 0.1))
                            {
                                talvidorPathItem.ex_path.Add(coord);
                            }
                        }
                        // in_paths gets one list per interior outline, in the same order as the
                        // interior list. The tab code later uses this index j as well.
                        for (int i = 0; i < interior.Count; i++)
                        {
                            PolylineCurve interiorCrv = interior[i];
                            talvidorPathItem.in_paths.Add(new List<TalvidorCoord>());
                            for (int j = 0; j < interiorCrv.PointCount; j++)
                            {
                                Point3d pt = interiorCrv.Point(j);
                                TalvidorCoord coord = new TalvidorCoord(pt.X - position.X, pt.Y - position.Y);
                                if (j == 0 || (pt.DistanceTo(interiorCrv.Point(0)) >= 0.1))
                                {
                                    talvidorPathItem.in_paths[talvidorPathItem.in_paths.Count - 1].Add(coord);
                                }
                            }
                        }
                        // A depth is added to po_deepness only when its pocket is added too. This
                        // keeps po_deepness[n] and pocket[n] describing the same area.
                        for (int i = 0; i < topAreaDepth.Count; i++)
                        {
                            double depth = topAreaDepth[i];
                            Brep area = topArea[i];
                            // Areas under 1 square unit, and areas without an outline, are dropped
                            // together with their depth.
                            if (area.GetArea() >= 1)
                            {
                                List<PolylineCurve> pocketExterior = TalvidorDesignToolsUtility.GetPolylineCurvesFromBrep(area, false, true);
                                if (pocketExterior.Count >= 1)
                                {
                                    talvidorPathItem.po_deepness.Add(depth);
                                    PolylineCurve pocket = pocketExterior[0];
                                    TalvidorPocketPath pocketPath = new TalvidorPocketPath();
                                    for (int j = 0; j < pocket.PointCount; j++)
                                    {
                                        Point3d pt = pocket.Point(j);
                                        TalvidorCoord coord = new TalvidorCoord(pt.X - position.X, pt.Y - position.Y);
                                        if (j == 0 || (pt.DistanceTo(pocket.Point(0)) >= 0.1))
                                        {
                                            pocketPath.ex_pocket.Add(coord);
                                        }
                                    }

                                    List<PolylineCurve> pocketInterior = TalvidorDesignToolsUtility.GetPolylineCurvesFromBrep(area, false, false);
                                    for (int p = 0; p < pocketInterior.Count; p++)
                                    {
                                        PolylineCurve pocketIn = pocketInterior[p];
                                        pocketPath.in_pocket.Add(new List<TalvidorCoord>());
                                        for (int k = 0; k < pocketIn.PointCount; k++)
                                        {
                                            Point3d pt = pocketIn.Point(k);
                                            TalvidorCoord coord = new TalvidorCoord(pt.X - position.X, pt.Y - position.Y);
                                            if (k == 0 || (pt.DistanceTo(pocketIn.Point(0)) >= 0.1))
                                            {
                                                pocketPath.in_pocket[pocketPath.in_pocket.Count - 1].Add(coord);
                                            }
                                        }
                                    }
                                    talvidorPathItem.pocket.Add(pocketPath);
                                }
                            }
                        }

                        // The meshes of all faces are joined into one closed mesh, grown outward by
                        // 20.01 and used only as an inside test. A 3D curve is kept for this panel
                        // only when none of its points falls inside the grown mesh.
                        Mesh mesh = new Mesh();
                        foreach (Mesh faceMesh in Mesh.CreateFromBrep(brep, MeshingParameters.Default)) mesh.Append(faceMesh);
                        mesh = mesh.Offset(20.01);

                        // Runs backwards so RemoveAt(i) does not shift curves that are still to be
                        // checked. A removed curve is gone from the sheet's shared list, so later
                        // panels on the same sheet cannot claim it.
                        for (int i = crvs.Count - 1; i >= 0; i--)
                        {
                            PolylineCurve crvPolyline = TalvidorDesignToolsUtility.ConvertToPolyline(crvs[i]);
                            List<TalvidorCoord3> singleCrvCoords = new List<TalvidorCoord3>();
                            bool isOutside = true;
                            for (int j = 0; j < crvPolyline.PointCount; j++)
                            {
                                Point3d pt = crvPolyline.Point(j);
                                // The third argument is false, so a point lying on the mesh
                                // surface within tolerance counts as inside. One such point
                                // rejects the whole curve.
                                if (mesh.IsPointInside(pt, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, false))
                                {
                                    isOutside = false;
                                    break;
                                }
                                // Unlike the 2D outlines, Z is sent unchanged, because only the
                                // sheet's X and Y position is subtracted.
                                TalvidorCoord3 coord = new TalvidorCoord3(pt.X - position.X, pt.Y - position.Y, pt.Z);
                                singleCrvCoords.Add(coord);
                            }
                            if (isOutside)
                            {
                                talvidorPathItem.single_3d.Add(singleCrvCoords);
                                crvs.RemoveAt(i);
                            }
                        }
                        // Orders curves by their lowest point, highest first. Curves whose minimum
                        // Z is 5 and 12 are sent as 12, then 5.
                        talvidorPathItem.single_3d = talvidorPathItem.single_3d.OrderByDescending(list => list.Min(coord => coord.z)).ToList();

                        // Creates one interior tab list per interior outline, so interior[j] can
                        // be indexed below. These lists are made only when the sheet has tabs,
                        // which is the only case in which that indexing runs.
                        if (tabs.Count > 0)
                        {
                            for (int i = 0; i < interior.Count; i++)
                            {
                                List<TalvidorTab> interiorList = new List<TalvidorTab>();
                                talvidorPathItem.tabs.result.interior.Add(interiorList);
                            }
                        }
                        // A tab point belongs to a panel only if it lies within 1.0 of one of the
                        // panel's outlines, and the tab is placed at the closest point on that
                        // outline.
                        double threshold = 1.0;
                        // Runs backwards because matched tabs are removed from the sheet's shared
                        // list. Any tab left over can still match a later panel on the same sheet.
                        for (int i = tabs.Count - 1; i >= 0; i--)
                        {
                            Point3d pt = tabs[i].Location;
                            
                            double exteriorParam;
                            // The exterior outline is checked first. A tab within the threshold of
                            // both the exterior and an interior outline goes to the exterior, and
                            // continue skips the interior search.
                            if (exteriorCrv.ClosestPoint(pt, out exteriorParam))
                            {
                                Point3d closestEx = exteriorCrv.PointAt(exteriorParam);
                                if (closestEx.DistanceTo(pt) <= threshold)
                                {
                                    TalvidorTab tab = new TalvidorTab("", closestEx.X - position.X, closestEx.Y - position.Y);
                                    talvidorPathItem.tabs.result.exterior.Add(tab);
                                    tabs.RemoveAt(i);
                                    continue;
                                }
                            }
                            
                            // The first interior outline within the threshold takes the tab, and
                            // break stops there so the tab is never removed twice.
                            for (int j = 0; j < interior.Count; j++)
                            {
                                PolylineCurve interiorCrv = interior[j];

                                double interiorParam;
                                if (interiorCrv.ClosestPoint(pt, out interiorParam))
                                {
                                    Point3d closestIn = interiorCrv.PointAt(interiorParam);
                                    if (closestIn.DistanceTo(pt) <= threshold)
                                    {
                                        TalvidorTab tab = new TalvidorTab("", closestIn.X - position.X, closestIn.Y - position.Y);
                                        talvidorPathItem.tabs.result.interior[j].Add(tab);
                                        tabs.RemoveAt(i);
                                        break;
                                    }
                                }
                            }
                        }

                        talvidorPathList.Add(talvidorPathItem);
                    }
                }
            }

            // Makes one screw entry per sheet key, even when that sheet's list is empty. Its
            // points are offset by the same sheet position as the panels.
            List<TalvidorScrew> screws = new List<TalvidorScrew>();
            foreach (KeyValuePair<int, List<Point>> ptInSheet in screwPtsInSheets)
            {
                Point3d sheetPos = sheets.positions[ptInSheet.Key];
                TalvidorScrew screw = new TalvidorScrew(ptInSheet.Key, ptInSheet.Value.Select(pt => new TalvidorCoord(pt.Location.X - sheetPos.X, pt.Location.Y - sheetPos.Y)).ToList());
                screws.Add(screw);
            }

            List<TalvidorHolePoint> holes = new List<TalvidorHolePoint>();
            foreach (KeyValuePair<int, List<Point>> ptInSheet in holePtsInSheets)
            {
                Point3d sheetPos = sheets.positions[ptInSheet.Key];
                TalvidorHolePoint hole = new TalvidorHolePoint(ptInSheet.Key, ptInSheet.Value.Select(pt => new TalvidorCoord(pt.Location.X - sheetPos.X, pt.Location.Y - sheetPos.Y)).ToList());
                holes.Add(hole);
            }

            // Labels are passed through unchanged, one per sheet key.
            List<TalvidorSheetLabel> labels = new List<TalvidorSheetLabel>();
            foreach (KeyValuePair<int, string> label in sheetAndLabel)
            {
                TalvidorSheetLabel lb = new TalvidorSheetLabel(label.Key, label.Value);
                labels.Add(lb);
            }

            TalvidorFinish talvidorFinish = new TalvidorFinish(true, true);

            bool nesting = false;
            // These flags check only whether the dictionaries have any keys. A key with an empty
            // list still counts as having screws or tabs.
            bool noScrews = screwPtsInSheets.Count == 0;
            bool noTabs = tabsInSheets.Count == 0;
            // Nesting is always sent as false, and the remaining fields come straight from the
            // values gathered above.
            string json = JsonConvert.SerializeObject(new TalvidorPath2(talvidorPathList, bins, talvidorMaterial, thickness, screws, holes, labels, talvidorFinish, nesting, noScrews, noTabs, true));
            if (debug)
            {
                if (File.Exists(debugPath))
                {
                    File.Delete(debugPath);
                }
                using (StreamWriter sw = File.CreateText(debugPath))
                {
                    sw.WriteLine(json);
                    sw.Flush();
                }
            }
            // The finished JSON is handed on whether or not debug output was written.
            TalvidorDesignToolsUtility.OpenTalvidor(json, 8002);
        }

        /// <summary>
        /// Fills all three out values on every path. A missing object gives an empty name, an empty
        /// layer and white.
        /// </summary>
        private void getPanelProperties(RhinoDoc doc, ObjRef objRef, out string panel_name, out string panel_layer, out Color panel_color)
        {
            RhinoObject rhinoObj = objRef.Object();

            if (rhinoObj != null)
            {
                panel_name = rhinoObj.Name;
            }
            else
            {
                panel_name = "";
                panel_layer = "";
                panel_color = Color.White;
                return;
            }
            ObjectAttributes attrs = rhinoObj.Attributes;
            // A negative layer index gives an empty layer name. If the layer lookup returns null,
            // panel_layer becomes null.
            if (attrs.LayerIndex >= 0)
            {
                Layer layer = doc.Layers[attrs.LayerIndex];
                panel_layer = layer?.Name;
            }
            else
            {
                panel_layer = "";
            }
            // Takes the colour from the layer or the material when the object's colour source says
            // so. Any other colour source uses the object's own colour.
            if (attrs.ColorSource == ObjectColorSource.ColorFromLayer)
            {
                panel_color = doc.Layers[attrs.LayerIndex].Color;
            }
            else if (attrs.ColorSource == ObjectColorSource.ColorFromMaterial)
            {
                // The material is found through the object's MaterialIndex, and its diffuse colour
                // is used as the panel colour.
                int materialIndex = rhinoObj.Attributes.MaterialIndex;
                Material material = doc.Materials[materialIndex];
                panel_color = material.DiffuseColor;
            }
            else
            {
                panel_color = attrs.ObjectColor;
            }
        }
    }
}
