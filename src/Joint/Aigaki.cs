/*
 * Cuts matching notches into pairs of crossing board Breps, each board losing the half of their
 * shared box that lies on its own side. RunFindPairs records which selected boards intersect. For
 * one pair's intersection solid, RunDirection fits an oriented box whose axes follow the solid's
 * perpendicular face pairs, orders the axes by box edge length, and rejects crossings where one
 * board passes through the other. MakeDialogObjects turns the remaining axes into section surfaces
 * through the box, and Run cuts both boards along the chosen section's axis. Almost every check
 * reads MakeDictIntersectionAnalysis, which probes just outside each box face to see which board
 * continues there; the ForAutoAigaki methods repeat the penetration test without dialogs and
 * report failure through autoAigakiCannotProceed.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using System;
using Rhino;
using System.IO;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.UI;

namespace AlvoZo.Joint
{
    /// <summary>
    /// Fields carry only the selection, the found pairs and the failure flags; the fitted box,
    /// direction lists and cut results pass between the public methods as out parameters.
    /// </summary>
    public class Aigaki
    {
        
        /// <summary>
        /// Boards to examine; every index stored in pairs points into this array.
        /// </summary>
        public ObjRef[] objrefs;
        public double offset;
        public RhinoDoc doc;

        /// <summary>
        /// Each inner list is two indices [i, j] with i &lt; j. FindPairs only appends, so a second
        /// RunFindPairs call adds the same pairs again.
        /// </summary>
        public List<List<int>> pairs;
        /// <summary>
        /// Boolean intersection tolerance in FindPairs and planar Brep tolerance for the section
        /// surfaces in MakeDialogObjects.
        /// </summary>
        public double tolerance;
        public double tolerance_angle;
        public double minimumIntersectDepth;
        /// <summary>
        /// Stays 0 on success, becomes 1 when no two boards intersect, and -1 when RunFindPairs
        /// catches an exception.
        /// </summary>
        public int errorCode;
        /// <summary>
        /// Set to true only by SortByLengthForAutoAigaki when sorting throws; nothing in this class
        /// resets it.
        /// </summary>
        public bool autoAigakiCannotProceed;

        /// <summary>
        /// Only pairs and the two tolerances get values here; minimumIntersectDepth, errorCode and
        /// the flag keep their defaults of 0 and false.
        /// </summary>
        public Aigaki(ObjRef[] objrefs, double offset, RhinoDoc doc)
        {
            this.objrefs = objrefs;
            this.offset = offset;
            this.doc = doc;

            this.pairs = new List<List<int>>();
            this.tolerance = 0.1;
            this.tolerance_angle = 0.1;
        }

        /// <summary>
        /// On the first non-planar board it shows a dialog and stops looking, but it neither throws
        /// nor sets errorCode, so RunFindPairs goes on to FindPairs.
        /// </summary>
        private void CheckIsBrepPlanar()
        {
            foreach (Rhino.DocObjects.ObjRef objref in this.objrefs)
            {
                if (!TalvidorDesignToolsUtility.IsBrepPlanar(objref.Brep()))
                {
                    Dialogs.ShowMessage(
                        "部材には板材を選択してください。\n", "エラー");
                    return;
                }
            }
            return;
        }

        /// <summary>
        /// Tests every unordered pair once: n boards give n(n-1)/2 Boolean intersections, e.g. 4
        /// boards give 6 tests and can yield pairs such as [0,2] and [1,3].
        /// </summary>
        private void FindPairs()
        {
            for (int i = 0; i < this.objrefs.Length - 1; i++)
            {
                for (int j = i + 1; j < this.objrefs.Length; j++)
                {
                    Brep brep0 = this.objrefs[i].Brep();
                    Brep brep1 = this.objrefs[j].Brep();
                    // A non-empty intersection result counts as a crossing, whatever its size.
                    Brep[] intersection = Brep.CreateBooleanIntersection(brep0, brep1, this.tolerance);
                    if (intersection != null && intersection.Length > 0)
                    {
                        List<int> indexPair = new List<int>{i, j};
                        this.pairs.Add(indexPair);
                    }
                }
            }
            // Setting errorCode to 1 is the only signal that no crossings were found; pairs stays
            // empty.
            if (pairs.Count == 0)
            {
                errorCode = 1;
                return;
            }
            
        }

        /// <summary>
        /// Any exception in either step becomes errorCode -1 plus a console line; pairs found
        /// before the exception stay in the list.
        /// </summary>
        public void RunFindPairs()
        {
            try
            {
                CheckIsBrepPlanar();
                FindPairs();
            }
            catch
            {
                RhinoApp.WriteLine("予期せぬエラーが発生しました");
                this.errorCode = -1;
                return;
            }
        }
        
        /// <summary>
        /// Fits the tightest box around the intersection solid whose axes follow its face normals.
        /// Planar faces are grouped into parallel pairs, pairs with perpendicular normals define
        /// candidate box planes, and the candidate box with the smallest surface area wins. dirList
        /// comes back as [dir0, dir1, dir0 × dir1], matching the box X, Y and Z axes.
        /// </summary>
        private void GetBboxOfIntersectPart(Brep intersectPart, out Box BBOX, out List<Vector3d> dirList)
        {
            try
            {
               Brep copyBrep = (Brep)intersectPart.Duplicate();
               // The area centroid of the duplicate serves as the origin of every candidate plane.
               Point3d centPt = Rhino.Geometry.AreaMassProperties.Compute( copyBrep ).Centroid;
               List<Brep> faces = TalvidorDesignToolsUtility.GetBrepFaces( copyBrep );
               double smallestArea = Double.PositiveInfinity;
               Box smallestBox = new Box();
               Vector3d dir0 = new Vector3d();
               Vector3d dir1 = new Vector3d();
               
               List<List<int>> faceIndexPairs = new List<List<int>>();
               List<int> checkedFaces = new List<int>{};

               for ( int i = 0; i < faces.Count; i++ )
               {
                    Brep face0 = faces[i];
                    if ( checkedFaces.Contains( i ) )
                        continue;
                    // Curved faces such as fillets have no single normal, so they take no part in
                    // direction finding.
                    if ( !face0.Surfaces[0].IsPlanar( 0.1 ) )
                        continue;
                    // On a planar surface the normal is the same everywhere, so one sample stands
                    // for the whole face.
                    Vector3d normal0 = face0.Surfaces[0].NormalAt( 0.5, 0.5 );

                    for (int j = i + 1; j < faces.Count; j++)
                    {
                        Brep face1 = faces[j];
                        if ( checkedFaces.Contains( j ) )
                            continue;
                        if ( !face1.Surfaces[0].IsPlanar( 0.1 ) )
                            continue;
                        Vector3d normal1 = face1.Surfaces[0].NormalAt( 0.5, 0.5 );

                        // IsParallelTo gives 1 for same sense, -1 for opposite and 0 otherwise,
                        // within 0.1 rad. Opposite faces of a slab therefore pair up, and a
                        // block-shaped solid yields three pairs from its six faces.
                        double parallel = normal0.IsParallelTo( normal1, 0.1 );
                        if (parallel != 0)
                        {
                            faceIndexPairs.Add(
                                new List<int>{i, j}
                            );
                        }

                    }

               }

               // The dialog only warns. With fewer than two pairs the search below finds no
               // perpendicular pair and leaves the zero directions that RunDirection rejects.
               if (faceIndexPairs.Count < 2)
               {
                    Dialogs.ShowMessage(
                        "部材が板材でないか、部材が直交していない可能性があります。", "エラー"
                    );
               }

               for (int i = 0; i < faceIndexPairs.Count; i++)
               {
                    for (int j = i + 1; j < faceIndexPairs.Count; j++)
                    {
                        // The first face of each pair stands for the pair's direction.
                        Vector3d normal0 = faces[faceIndexPairs[i][0]].Surfaces[0].NormalAt( 0.5, 0.5 );
                        Vector3d normal1 = faces[faceIndexPairs[j][0]].Surfaces[0].NormalAt( 0.5, 0.5 );

                        // |dot| < 0.01 accepts angles between about 89.4° and 90.6°.
                        if ( Math.Abs( Vector3d.Multiply(normal0, normal1) ) < 0.01 )
                        {
                            // With normal0 as X and normal1 as Y, box X and Y follow dir0 and
                            // dir1, and box Z follows their cross product. SortByLength relies on
                            // this index match.
                            Plane plane = new Plane( 
                                centPt,
                                normal0,
                                normal1
                            );
                            Box box = TalvidorDesignToolsUtility.GetBoundingBox( intersectPart, plane);

                            // For a block-shaped solid every combination of its three face pairs
                            // gives the same box. The strict > keeps the first one found, so ties
                            // never replace it.
                            if ( smallestArea > box.Area )
                            {
                                smallestArea = box.Area;
                                smallestBox = box;
                                dir0 = normal0;
                                dir1 = normal1;
                            }
                        }
                    }
               }
               BBOX = smallestBox;
               dirList = new List<Vector3d>{dir0, dir1};
               // The third axis is perpendicular to both normals; for unit normals near 90° apart
               // its length is close to 1.
               dirList.Add( Vector3d.CrossProduct( dir0, dir1 ) );
            }
            catch (Exception e)
            {
                // Any failure leaves an empty box and a null list, which RunDirection treats as
                // "no box".
                Dialogs.ShowMessage(
                    "部材が板材でないか、部材が直交していない可能性があります。",
                    "エラー"
                );
                BBOX = new Box();
                dirList = null;
            }

        }

        /// <summary>
        /// Reorders dirList by the box edge length along each axis, longest first. Example: X=30,
        /// Y=10, Z=120 gives [dir0×dir1, dir0, dir1].
        /// </summary>
        private void SortByLength(Box bbox, List<Vector3d> dirList, Brep brep0, Brep brep1, out List<Vector3d> sortedDirList)
        {
            try
            {
                var zipped = new List<double>
                                {
                                    bbox.X.Length,
                                    bbox.Y.Length,
                                    bbox.Z.Length
                                }.Select((x, i) => new KeyValuePair<double, int>(x, i));
                IOrderedEnumerable<KeyValuePair<double, int>> sorted = zipped.OrderBy(x => x.Key);
                sortedDirList = new List<Vector3d>();
                // OrderBy is stable and Reverse flips it, so ties come out in reverse index order:
                // X=Y=10, Z=5 sorts ascending as Z, X, Y and yields Y, X, Z.
                foreach(var kvp in sorted.Reverse())
                {
                    // kvp.Value is 0, 1 or 2 for box X, Y or Z, which is also the position of that
                    // axis in dirList.
                    sortedDirList.Add( dirList[kvp.Value] );
                }
            }
            catch (Exception e)
            {
                // On failure the dialog shows the exception text and the list is empty.
                Dialogs.ShowMessage(
                    "部材の交差を測れませんでした。\n" +
                    e.ToString(),
                    "エラー"
                );
                sortedDirList = new List<Vector3d>();
            }
        }
        
        /// <summary>
        /// Reports true only when, on every axis, one board extends past both box faces and the
        /// other is absent beyond both. Example: dict0 {0:[0,0],1:[1,1],2:[1,1]} with dict1
        /// {0:[1,1],1:[0,0],2:[0,0]} is true, because board0 passes straight through board1, which
        /// encloses the crossing on the other two axes.
        /// </summary>
        private void CheckPeneteration(Brep brep0, Brep brep1, Box bbox, List<Vector3d> dirList, out bool isPenetrate)
        {
            isPenetrate = false;
            Dictionary<int, List<int>> dict0;
            Dictionary<int, List<int>> dict1;
            MakeDictIntersectionAnalysis( brep0, brep1, bbox, dirList, out dict0, out dict1 );
            
            // If both boards end on the same side of any axis, the crossing is open there and the
            // test returns false at once.
            for (int i = 0; i < dirList.Count; i++)
            {
                if (  (dict0[i][0] == 1 && dict1[i][0] == 1)
                    || (dict0[i][1] == 1 && dict1[i][1] == 1) 
                   )
                {
                    return;
                }
            }

            // From here each axis must show the one-through, one-absent pattern; any axis that
            // does not clears the flag.
            isPenetrate = true;
            for (int i = 0; i < dirList.Count; i++)
            {
                bool oneBoardRunsPast = false;
                
                if (dict0[i][0] == 1 && dict0[i][1] == 1 && dict1[i][0] == 0 && dict1[i][1] == 0)
                {
                    oneBoardRunsPast = true;
                }
                if (dict1[i][0] == 1 && dict1[i][1] == 1 && dict0[i][0] == 0 && dict0[i][1] == 0)
                {
                    oneBoardRunsPast = true;
                }

                if (oneBoardRunsPast == false)
                    isPenetrate = false;
            }
            // Only this path shows a dialog; the auto version reports silently.
            if (isPenetrate)
            {
                Dialogs.ShowMessage(
                    "部材の交差が相欠きを作れるものではありません。\n",
                    "エラー"
                );
            }
        }

        /// <summary>
        /// Drops each axis along which one board runs straight through the box while being absent
        /// beyond both faces of every other axis. Example with two boards crossing in a plus shape:
        /// the axis along board0 has dict0 [0,0] and [1,1] elsewhere, so it is dropped; the axis
        /// along board1 is dropped the same way; the shared third axis, where both read [1,1], is
        /// kept.
        /// </summary>
        private void CheckInvalidDirection(Brep brep0, Brep brep1, Box bbox, List<Vector3d> dirList, out List<Vector3d> validDirList)
        {
            Dictionary<int, List<int>> dict0;
            Dictionary<int, List<int>> dict1;

            MakeDictIntersectionAnalysis( brep0, brep1, bbox, dirList, out dict0, out dict1 );

            validDirList = new List<Vector3d>();

            for (int i = 0; i < dirList.Count; i++)
            {
                bool brep0RunsThrough = true;
                bool brep1RunsThrough = true;

                // A board "runs through" axis i when it continues past both faces of i; the inner
                // loop then demands that it is absent beyond both faces of every other axis.
                if ( dict0[i][0] == 0 && dict0[i][1] == 0 )
                {
                    for (int j = 0; j < dirList.Count; j++)
                    {
                        if (j != i)
                        {
                            if (dict0[j][0] == 0 || dict0[j][1] == 0)
                                brep0RunsThrough = false;
                        }
                    }
                }
                else brep0RunsThrough = false;

                if ( dict1[i][0] == 0 && dict1[i][1] == 0 )
                {
                    for (int j = 0; j < dirList.Count; j++)
                    {
                        if (j != i)
                        {
                            if (dict1[j][0] == 0 || dict1[j][1] == 0)
                                brep1RunsThrough = false;
                        }
                    }
                }
                else brep1RunsThrough = false;
                
                // The output keeps the sorted order, so the first valid axis has the longest box
                // edge.
                if (!brep0RunsThrough && !brep1RunsThrough)
                    validDirList.Add(dirList[i]);
            }
        }
        
        /// <summary>
        /// For each axis index i, builds one list per board, read as [plus side, minus side]. An
        /// entry is 0 when the board is present just outside that box face and 1 when it is absent.
        /// A box has exactly one face of each sense per axis, so a full list has two entries.
        /// </summary>
        private void MakeDictIntersectionAnalysis(
            Brep brep0, Brep brep1, Box bbox,
            List<Vector3d> dirList,
            out Dictionary<int, List<int>> dict0, out Dictionary<int, List<int>> dict1
        )
        {
            dict0 = new Dictionary<int, List<int>>();
            dict1 = new Dictionary<int, List<int>>();
            
            // Keys are created before the box is tested, so every axis has a key; if the box Brep
            // cannot be made, the lists stay empty.
            for (int i = 0; i < dirList.Count; i++)
            {
                dict0.Add( i, new List<int>() );
                dict1.Add( i, new List<int>() );
            }
            
            Brep bboxBrep = bbox.ToBrep();
            if ( bboxBrep == null || bboxBrep.Faces == null )
                return;

            foreach( BrepFace face in bboxBrep.Faces )
            {
                Vector3d normal = face.NormalAt(0.5, 0.5);
                // The normal is flipped where the face is reversed so that it points out of the
                // closed box.
                if ( face.OrientationIsReversed )
                    normal.Reverse();
                
                for (int i = 0; i < dirList.Count; i++)
                { 
                    Point3d faceCenter = TalvidorDesignToolsUtility.GetFaceCenter( face.ToBrep() );
                    // The probe sits 0.1 outside the face centre, just past the box surface.
                    Point3d testPoint = new Point3d(new Vector3d(faceCenter) + normal * 0.1);
                    
                    // Plus-side results are inserted at the front and minus-side results appended,
                    // so the list ends as [plus, minus] whatever the face order. Example: minus
                    // face first gives [m], then the plus face makes it [p, m].
                    if ( normal.IsParallelTo( dirList[i] ) == 1)
                    {
                        // IsPointInside with strictlyIn true at tolerance 0.01; a point on the
                        // board surface counts as outside and records 1.
                        if ( brep0.IsPointInside( testPoint, 0.01, true ) )
                        {
                            dict0[i].Insert(0, 0);
                        }  
                        else
                        {
                            dict0[i].Insert(0, 1);
                        }  

                        if ( brep1.IsPointInside( testPoint, 0.01, true ) )
                        {
                            dict1[i].Insert(0, 0);
                        }
                        else
                        {
                            dict1[i].Insert(0, 1);
                        } 
                    }
                    else if ( normal.IsParallelTo( dirList[i] ) == -1 ) 
                    {
                        if( brep0.IsPointInside( testPoint, 0.01, true ) )
                        {
                            dict0[i].Add(0);
                        }  
                        else
                        {
                            dict0[i].Add(1);
                        }

                        if( brep1.IsPointInside( testPoint, 0.01, true ) )
                        {
                            dict1[i].Add(0);
                        }
                        else
                        {
                            dict1[i].Add(1);
                        }
                        
                    }  
                }
            }
        }

        /// <summary>
        /// Returns false when the crossing cannot be notched or no box fits it. On true,
        /// validDirList holds the candidate notch directions, longest box edge first.
        /// </summary>
        public bool RunDirection(Brep intersectPart, Brep brep0, Brep brep1, out Box bbox, out List<Vector3d> validDirList)
        {
            validDirList = new List<Vector3d>();
            List<Vector3d> dirList;
            GetBboxOfIntersectPart(intersectPart, out bbox, out dirList);
            // Without two perpendicular face pairs no box is fitted and the directions stay zero.
            if (dirList == null || dirList[0].Length == 0)
            {
                return false;
            }

            List<Vector3d> sortedDirList;
            SortByLength(bbox, dirList, brep0, brep1, out sortedDirList);

            bool isPenetrate;
            // Both checks receive the same box and the same sorted axes, so index i in each
            // analysis refers to the same axis.
            CheckPeneteration( brep0, brep1, bbox, sortedDirList, out isPenetrate );

            if (isPenetrate)
            {
                return false;
            }
            
            CheckInvalidDirection( brep0, brep1, bbox, sortedDirList, out validDirList );

            return true;
            
        }

        /// <summary>
        /// Builds one rectangular section through the box centre for each axis in dirList. The
        /// first becomes selectSurf and the rest go to otherSurfs in list order. Given
        /// RunDirection's validDirList, selectSurf belongs to the longest valid axis.
        /// </summary>
        public void MakeDialogObjects(Brep intersectPart, Box bbox, List<Vector3d> dirList, out Brep selectSurf, out List<Brep> otherSurfs)
        {
            try
            {
                selectSurf = new Brep();
                otherSurfs = new List<Brep>();
                Brep box = bbox.ToBrep();
                Brep copyBrep = (Brep)box.Duplicate();
                // The area centroid of a closed box is its centre, so every section passes through
                // it.
                Point3d centPt = Rhino.Geometry.AreaMassProperties.Compute( copyBrep ).Centroid;

                

                for (int i = 0; i < dirList.Count; i++)
                {
                    
                    foreach( BrepFace face in box.Faces )
                    {
                        Vector3d normal = face.NormalAt( 0.5, 0.5 );
                        
                        if ( face.OrientationIsReversed )
                        {
                            normal.Reverse();
                        }
                        
                        // Only the face with the same sense matches, so each axis yields one
                        // section, not two.
                        if ( normal.IsParallelTo( dirList[i] ) == 1 )
                        {
                            
                            Plane plane = new Plane( centPt, normal );
                            
                            // A plane through the centre cuts the box in one closed rectangle,
                            // which becomes a planar surface; only the first curve and the first
                            // Brep are used.
                            Brep sectionSurf = Brep.CreatePlanarBreps( 
                                Brep.CreateContourCurves( box, plane )[0] 
                               , tolerance
                            )[0];
                            
                            if ( i == 0 )
                            {
                                selectSurf = sectionSurf;
                                continue;
                            }
                            otherSurfs.Add(sectionSurf);
                            continue;
                        }
                    }
                }
            }

            catch (Exception e)
            {
                // On failure the dialog shows the exception text and both outputs are empty.
                Dialogs.ShowMessage(
                    "相欠きの向きを指定するダイアログの生成に失敗しました。\n" +
                    e.ToString(),
                    "エラー"
                );
                selectSurf = new Brep();
                otherSurfs = new List<Brep>();
            }
        }

        /// <summary>
        /// Starts from the selected section's normal and settles its sense so that the plus side is
        /// where brep0 is absent beyond the box and the minus side is where brep1 is absent. Each
        /// loop stops at its first matching face. The second loop tests against the direction as
        /// the first loop left it, so its result decides when both conditions cannot hold.
        /// </summary>
        private void FlipDirection(Brep brep0, Brep brep1, Box bbox, Brep section, out Vector3d dirAigaki)
        {   
            dirAigaki = new Vector3d();
            // The section's normal may point either way along the axis; the loops below fix its
            // sense.
            Vector3d aigakiDir = section.Surfaces[0].NormalAt( 0.5, 0.5 );
            if ( section.Faces[0].OrientationIsReversed )
            {
                aigakiDir.Reverse();
            }

            Brep bboxBrep = bbox.ToBrep();

            foreach( BrepFace face in bboxBrep.Faces )
            {
                Vector3d normal = face.NormalAt(0.5, 0.5);
                if ( face.OrientationIsReversed )
                    normal.Reverse();

                // If brep0 continues past the plus face, the notch would open into solid material,
                // so the direction is reversed.
                if ( normal.IsParallelTo( aigakiDir ) == 1)
                {
                    Point3d faceCenter = TalvidorDesignToolsUtility.GetFaceCenter( face.ToBrep() );
                    Point3d testPoint = new Point3d(new Vector3d(faceCenter) + normal * 0.1);
                                        
                    if ( !brep0.IsPointInside( testPoint, 0.01, true ) )
                    {
                        break;
                    }
                    else
                    {
                        aigakiDir.Reverse();
                        break;
                    }
                }
            }

            foreach( BrepFace face in bboxBrep.Faces )
            {
                Vector3d normal = face.NormalAt(0.5, 0.5);
                if ( face.OrientationIsReversed )
                    normal.Reverse();
                
                // The minus face is checked the same way for brep1, possibly reversing the
                // direction a second time.
                if ( normal.IsParallelTo( aigakiDir ) == -1 )
                {
                    Point3d faceCenter = TalvidorDesignToolsUtility.GetFaceCenter( face.ToBrep() );
                    Point3d testPoint = new Point3d(new Vector3d(faceCenter) + normal * 0.1);
                                        
                    if ( !brep1.IsPointInside( testPoint, 0.01, true ) )
                    {
                        break;
                    }
                    else
                    {
                        aigakiDir.Reverse();
                        break;
                    }
                }
            }
            dirAigaki = aigakiDir; 
            return;
        }

        /// <summary>
        /// Sets the flag that lets the caller's isFlip reverse the notch. Both checks below scan
        /// the analysis of the other axes for boards that end on opposite sides or on the same
        /// side.
        /// </summary>
        private void CheckIsFlipNessesary(Brep brep0, Brep brep1, Box bbox,
            Vector3d dirAigaki, List<Vector3d> dirList,
            out bool isFlipNecessary)
        {
            isFlipNecessary = false;

            Dictionary<int, List<int>> dict0;
            Dictionary<int, List<int>> dict1;
            MakeDictIntersectionAnalysis( brep0, brep1, bbox, dirList, out dict0, out dict1 );

            int index = -1;
            // Finds the axis parallel to the notch direction in either sense; a later match
            // overwrites an earlier one.
            for (int i = 0; i < dirList.Count; i++)
            {
                if (dirAigaki.IsParallelTo(dirList[i]) != 0)
                {
                    index = i;
                    continue;
                }
            }
            
            // Both boards are absent beyond both faces along the notch axis, so either sense gives
            // a valid cut.
            if ( dict0[index] [0] == 1 && dict0[index] [1] == 1 && 
                 dict1[index] [0] == 1 && dict1[index] [1] == 1 
            ) 
            {
                isFlipNecessary = true;
                return;
            }

            // The flag is also set when, on some other axis, one board ends on the plus side and
            // the other on the minus side, or when both end on the same side.
            for (int i = 0; i < dirList.Count; i++)
            {
                if ( i == index )
                    continue;
                
                for (int j = 0; j < dirList.Count; j++)
                {
                    if (j == index)
                            continue;
                    
                    if (
                        (dict0[j][0] == 1 && dict1[j][1] == 1) 
                            || (dict0[j][1] == 1 && dict1[j][0] == 1)
                        )
                        {
                            isFlipNecessary = true;
                            return;
                        }
                }
                
                 if    ( 
                        (dict0[i][0] == 1 && dict1[i][0] == 1) 
                        || (dict0[i][1] == 1 && dict1[i][1] == 1)
                    )
                    {
                        isFlipNecessary = true;
                        return;
                    }
            }
            return;
        }

        /// <summary>
        /// Settles the notch direction, applies isFlip where allowed, then subtracts one cutter
        /// from each board. brep0 loses the box half on the plus side of aigakiDir and brep1 the
        /// half on the minus side.
        /// </summary>
        private void MakeAigakiObjects(Brep brep0, Brep brep1, Box bbox,
            Brep section, bool isFlip, List<Vector3d> dirList, double offsetValue,
            out Brep aigakiBrep0, out Brep aigakiBrep1,
            out bool isFlipNecessary)
        {
            aigakiBrep0 = new Brep();
            aigakiBrep1 = new Brep();
            Vector3d aigakiDir;

            FlipDirection( brep0, brep1, bbox, section, out aigakiDir);
            CheckIsFlipNessesary(brep0, brep1, bbox, aigakiDir, dirList, out isFlipNecessary);

            // isFlip is honoured only when CheckIsFlipNessesary set the flag.
            if (isFlipNecessary)
            {
                if ( isFlip == true )
                {
                    aigakiDir.Reverse();
                }
            }

            // The section passes through the box centre, so its face centre is the box centre.
            Point3d cenPt = TalvidorDesignToolsUtility.GetFaceCenter( section );

            Brep booleanObj0 = new Brep();
            Brep booleanObj1 = new Brep();
            Brep bboxBrep = bbox.ToBrep();
            var faces = TalvidorDesignToolsUtility.GetBrepFaces( (Brep) bboxBrep.Duplicate() );
            foreach (BrepFace face in bboxBrep.Faces )
            {
                Vector3d normal = face.NormalAt(0.5, 0.5);
                if ( face.OrientationIsReversed )
                    normal.Reverse();

                // The plus face gets brep0's cutter and the minus face gets brep1's. If no face
                // matches a sense, that cutter stays an empty Brep.
                if ( aigakiDir.IsParallelTo( normal ) == 1)
                {
                    // The closest point on a box face to the centre is that face's centre, so
                    // extDist is half the box size along the axis; a box 20 deep gives 10.
                    Point3d iPt = face.ToBrep().ClosestPoint( cenPt );
                    booleanObj0 = MakeBooleanObjects( section, iPt, cenPt, offsetValue);
                }

                else if ( aigakiDir.IsParallelTo( normal ) == -1)
                {
                    Point3d iPt = face.ToBrep().ClosestPoint( cenPt );
                    booleanObj1 = MakeBooleanObjects( section, iPt, cenPt, offsetValue);
                }
            }

            // Each difference keeps only its first result. An empty result makes the [0] index
            // throw, and Run's handler reports it.
            aigakiBrep0 = Brep.CreateBooleanDifference( brep0, booleanObj0, 0.01 )[0];
            aigakiBrep1 = Brep.CreateBooleanDifference( brep1, booleanObj1, 0.01 )[0];
        }

        /// <summary>
        /// Builds the same oversized, extruded cutter as MakeBooleanObjects through identical
        /// steps, with the same midpoint check and warning.
        /// </summary>
        Brep MakeProfileAlignedBooleanObjects(
            Brep section, Point3d iPt, Point3d cenPt, double offsetValue
        )
        {
            double extDist = cenPt.DistanceTo( iPt );

            Curve owCrv = Curve.JoinCurves( section.DuplicateEdgeCurves(true), 0.01 )[0];  // outer wall curve
            Vector3d vec = new Vector3d(iPt) - new Vector3d(cenPt);
            vec.Unitize();
            
            Point3d linEndPt = section.DuplicateEdgeCurves().ToList()[0].PointAtStart;
            Point3d linPt = new Point3d(
                new Vector3d(cenPt) + 
                (new Vector3d(linEndPt) - new Vector3d(cenPt)) * 2
            );
            Curve linCrv = Curve.JoinCurves(
                owCrv.Offset( linPt, vec, offsetValue, 0.001, CurveOffsetCornerStyle.Sharp ),
                0.001
            )[0];
            
            Transform transform;
            transform = Transform.Translation( -vec * offsetValue * 0.5 );
            linCrv.Transform( transform );
            
            Extrusion ext = Extrusion.Create( linCrv, extDist + offsetValue * 1.5, true );
            

            Point3d midPt = new Point3d((new Vector3d(cenPt) + new Vector3d(iPt)) / 2);
            if (!ext.ToBrep().IsPointInside( midPt, 0.01, true ) )
            {
                linCrv.Reverse();
                ext = Extrusion.Create( linCrv, extDist + offsetValue * 1.5, true );
            }
            if (!ext.ToBrep().IsPointInside( midPt, 0.01, true ))
            {
                Dialogs.ShowMessage(
                    "相欠きのを生成するブーリアンに失敗しました。\n",
                    "エラー"
                );
            }
            return ext.ToBrep();
        }

        /// <summary>
        /// Turns the section outline into a solid cutter that reaches from just behind the box
        /// centre to just past the box face at iPt. The outline is grown by offsetValue so the
        /// mating board has clearance.
        /// </summary>
        Brep MakeBooleanObjects(Brep section, Point3d iPt, Point3d cenPt, double offsetValue)
        {
            double extDist = cenPt.DistanceTo( iPt );

            // Joining the naked edges gives the section's outer boundary as one closed curve.
            Curve owCrv = Curve.JoinCurves( section.DuplicateEdgeCurves(true), 0.01 )[0];  // outer wall curve
            Vector3d vec = new Vector3d(iPt) - new Vector3d(cenPt);
            vec.Unitize();
            
            // cen + 2(p − cen) lies twice as far from the centre as a boundary point, so it is
            // outside the outline. Example: cen (0,0,0) and p (5,3,0) give (10,6,0). Offset uses
            // it to pick the outward side.
            Point3d linEndPt = section.DuplicateEdgeCurves().ToList()[0].PointAtStart;
            Point3d linPt = new Point3d(
                new Vector3d(cenPt) + 
                (new Vector3d(linEndPt) - new Vector3d(cenPt)) * 2
            );
            // Offsets in the plane normal to vec, with sharp corners so a rectangle stays a
            // rectangle. A 20×10 outline with offsetValue 0.5 becomes 21×11.
            Curve linCrv = Curve.JoinCurves(
                owCrv.Offset( linPt, vec, offsetValue, 0.001, CurveOffsetCornerStyle.Sharp ),
                0.001
            )[0];
            
            Transform transform;
            // Shifting back by half the offset and extruding extDist + 1.5·offset spans from −0.25
            // to 10.5 for extDist 10 and offset 0.5, i.e. 0.5 past the face.
            transform = Transform.Translation( -vec * offsetValue * 0.5 );
            linCrv.Transform( transform );
            
            Extrusion ext = Extrusion.Create( linCrv, extDist + offsetValue * 1.5, true );
            

            // The extrusion side follows the curve's orientation. A cutter missing the midpoint
            // between centre and face points the wrong way, so the curve is reversed and the
            // cutter rebuilt.
            Point3d midPt = new Point3d((new Vector3d(cenPt) + new Vector3d(iPt)) / 2);
            if (!ext.ToBrep().IsPointInside( midPt, 0.01, true ) )
            {
                linCrv.Reverse();
                ext = Extrusion.Create( linCrv, extDist + offsetValue * 1.5, true );
            }
            // If the rebuilt cutter still misses the midpoint, only a warning is shown; the Brep
            // is returned and used regardless.
            if (!ext.ToBrep().IsPointInside( midPt, 0.01, true ))
            {
                Dialogs.ShowMessage(
                    "相欠きのを生成するブーリアンに失敗しました。\n",
                    "エラー"
                );
            }
            return ext.ToBrep();
        }

        /// <summary>
        /// Any exception during the cut shows the exception text, nulls both results and clears
        /// isFlipNecessary.
        /// </summary>
        public void Run(
            Brep brep0, Brep brep1, 
            Brep intersectPart, Box bbox, Brep section, 
            bool isFlip, List<Vector3d> dirList, double offsetValue,
            out Brep aigakiBrep0, out Brep aigakiBrep1,
            out bool isFlipNecessary)
        {
            
            
            try
            {
                MakeAigakiObjects( 
                        brep0, brep1,
                        bbox,
                        section,
                        isFlip, dirList, offsetValue,
                        out aigakiBrep0, out aigakiBrep1, 
                        out isFlipNecessary
                );
            }

            catch (Exception e)
            {
                Dialogs.ShowMessage(
                    "予期せぬエラーで相欠きに失敗しました。\n" +
                    e.ToString(),
                    "エラー"
                );
                aigakiBrep0 = null;
                aigakiBrep1 = null;
                isFlipNecessary = false;
            }
        }
        
        /// <summary>
        /// Answers true when the pair's crossing is a straight pass-through, using the dialog-free
        /// helpers below. A failed box fit gives a null dirList; sorting then throws inside its
        /// try, sets autoAigakiCannotProceed and returns an empty list, which the penetration check
        /// reports as true.
        /// </summary>
        public bool IsPenetrationPair(Brep intersectPart, Brep brep0, Brep brep1, out Box bbox, out List<Vector3d> validDirList)
        {
            validDirList = new List<Vector3d>();
            List<Vector3d> dirList;
            GetBboxOfIntersectPartForAutoAigaki(intersectPart, out bbox, out dirList);

            List<Vector3d> sortedDirList;
            SortByLengthForAutoAigaki(bbox, dirList, out sortedDirList);

            bool isPenetrate;
            CheckPeneterationForAutoAigaki( brep0, brep1, bbox, sortedDirList, out isPenetrate );

            if (isPenetrate)
            {
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Same fit as GetBboxOfIntersectPart with no dialogs: too few face pairs silently leave
        /// zero directions, and an exception gives an empty box and a null list.
        /// </summary>
        private void GetBboxOfIntersectPartForAutoAigaki(Brep intersectPart, out Box BBOX, out List<Vector3d> dirList)
        {
            try
            {
               Brep copyBrep = (Brep)intersectPart.Duplicate();
               Point3d centPt = Rhino.Geometry.AreaMassProperties.Compute( copyBrep ).Centroid;
               List<Brep> faces = TalvidorDesignToolsUtility.GetBrepFaces( copyBrep );
               double smallestArea = Double.PositiveInfinity;
               Box smallestBox = new Box();
               Vector3d dir0 = new Vector3d();
               Vector3d dir1 = new Vector3d();
               
               List<List<int>> faceIndexPairs = new List<List<int>>();
               List<int> checkedFaces = new List<int>{};

               for ( int i = 0; i < faces.Count; i++ )
               {
                    Brep face0 = faces[i];
                    if ( checkedFaces.Contains( i ) )
                        continue;
                    if ( !face0.Surfaces[0].IsPlanar( 0.1 ) )
                        continue;
                    Vector3d normal0 = face0.Surfaces[0].NormalAt( 0.5, 0.5 );

                    for (int j = i + 1; j < faces.Count; j++)
                    {
                        Brep face1 = faces[j];
                        if ( checkedFaces.Contains( j ) )
                            continue;
                        if ( !face1.Surfaces[0].IsPlanar( 0.1 ) )
                            continue;
                        Vector3d normal1 = face1.Surfaces[0].NormalAt( 0.5, 0.5 );

                        double parallel = normal0.IsParallelTo( normal1, 0.1 );
                        if (parallel != 0)
                        {
                            faceIndexPairs.Add(
                                new List<int>{i, j}
                            );
                        }

                    }

               }

               for (int i = 0; i < faceIndexPairs.Count; i++)
               {
                    for (int j = i + 1; j < faceIndexPairs.Count; j++)
                    {
                        Vector3d normal0 = faces[faceIndexPairs[i][0]].Surfaces[0].NormalAt( 0.5, 0.5 );
                        Vector3d normal1 = faces[faceIndexPairs[j][0]].Surfaces[0].NormalAt( 0.5, 0.5 );

                        if ( Math.Abs( Vector3d.Multiply(normal0, normal1) ) < 0.01 )
                        {
                            Plane plane = new Plane( 
                                centPt,
                                normal0,
                                normal1
                            );
                            Box box = TalvidorDesignToolsUtility.GetBoundingBox( intersectPart, plane);

                            if ( smallestArea > box.Area )
                            {
                                smallestArea = box.Area;
                                smallestBox = box;
                                dir0 = normal0;
                                dir1 = normal1;
                            }
                        }
                    }
               }
               BBOX = smallestBox;
               dirList = new List<Vector3d>{dir0, dir1};
               dirList.Add( Vector3d.CrossProduct( dir0, dir1 ) );
            }
            catch (Exception e)
            {
                BBOX = new Box();
                dirList = null;
            }

        }

        /// <summary>
        /// Same rule as CheckPeneteration, except that axes whose lists are shorter than two cannot
        /// trigger the early exit and always clear the flag. With an empty dirList both loops are
        /// skipped and the result is true.
        /// </summary>
        private void CheckPeneterationForAutoAigaki(Brep brep0, Brep brep1, Box bbox, List<Vector3d> dirList, out bool isPenetrate)
        {
            isPenetrate = false;
            Dictionary<int, List<int>> dict0;
            Dictionary<int, List<int>> dict1;
            MakeDictIntersectionAnalysis( brep0, brep1, bbox, dirList, out dict0, out dict1 );
            
            for (int i = 0; i < dirList.Count; i++)
            {
                // Lists stay short when an axis is a zero vector, which matches no box face, or
                // when the box Brep could not be made.
                if (dict0.ContainsKey(i) && dict1.ContainsKey(i) 
                    && dict0[i].Count > 1 && dict1[i].Count > 1)
                    {
                        if (  (dict0[i][0] == 1 && dict1[i][0] == 1)
                            || (dict0[i][1] == 1 && dict1[i][1] == 1) 
                        )
                        {
                            return;
                        }
                    }
            }

            isPenetrate = true;
            for (int i = 0; i < dirList.Count; i++)
            {
                bool oneBoardRunsPast = false;

                if (dict0.ContainsKey(i) && dict1.ContainsKey(i)
                    && dict0[i].Count > 1 && dict1[i].Count > 1)
                    {
                        if (dict0[i][0] == 1 && dict0[i][1] == 1 && dict1[i][0] == 0 && dict1[i][1] == 0)
                        {
                            oneBoardRunsPast = true;
                        }
                        if (dict1[i][0] == 1 && dict1[i][1] == 1 && dict0[i][0] == 0 && dict0[i][1] == 0)
                        {
                            oneBoardRunsPast = true;
                        }
                    }

                if (oneBoardRunsPast == false)
                    isPenetrate = false;
            }
            
        }

        /// <summary>
        /// Same ordering as SortByLength. On any exception, such as a null dirList, it sets
        /// autoAigakiCannotProceed and returns an empty list instead of showing a dialog.
        /// </summary>
        private void SortByLengthForAutoAigaki(Box bbox, List<Vector3d> dirList, out List<Vector3d> sortedDirList)
        {
            try
            {
                var zipped = new List<double>
                                {
                                    bbox.X.Length,
                                    bbox.Y.Length,
                                    bbox.Z.Length
                                }.Select((x, i) => new KeyValuePair<double, int>(x, i));
                IOrderedEnumerable<KeyValuePair<double, int>> sorted = zipped.OrderBy(x => x.Key);
                sortedDirList = new List<Vector3d>();
                foreach(var kvp in sorted.Reverse())
                {
                    sortedDirList.Add( dirList[kvp.Value] );
                }
            }
            catch (Exception e)
            {
               autoAigakiCannotProceed = true;
               sortedDirList = new List<Vector3d>();
            }
        }
    } 

}
