/*
 * Defines the data carried in two path formats, SDP1 and SDP2, along with the parts they are built
 * from: cut outlines, pocket and engraving paths, tabs, screws, hole points, sheet labels, stock
 * sizes, materials, finishing flags, costs and a response. Most classes are plain property bags
 * whose constructors store their arguments in order. The path item constructors also start every
 * geometry list empty, so callers can append without null checks. TalvidorPath2 adds to
 * TalvidorPath a material record, a double thickness, sheet assignment, 3D points, tabs and extra
 * flags.
 */
using System.Collections.Generic;

namespace AlvoZo
{
    // SDP2形式
    public class TalvidorPath2
    {
        /// <summary>
        /// This is never passed in: the constructor always builds a new TalvidorPluginInfo stamped
        /// with the running version.
        /// </summary>
        public TalvidorPluginInfo plugin { get; set; }
        public List<TalvidorPathItem2> paths { get; set; }
        public List<TalvidorScrew> screws { get; set; }
        public List<TalvidorHolePoint> holePoints { get; set; }
        public List<TalvidorSheetLabel> sheetLabels { get; set; }
        public List<TalvidorBin> bins { get; set; }
        /// <summary>
        /// SDP2 carries a full material record with id, price and speeds here.
        /// </summary>
        public TalvidorMaterial material { get; set; }
        /// <summary>
        /// This format carries thickness as a double, while TalvidorPath uses an int.
        /// </summary>
        public double thickness { get; set; }
        /// <summary>
        /// The burr and sanding flags are set together through TalvidorFinish's constructor.
        /// </summary>
        public TalvidorFinish finish { get; set; }
        public bool nesting { get; set; }
        public bool screw { get; set; }
        public bool tab { get; set; }
        public bool isCustomSend { get; set; }
        /// <summary>
        /// Stores the caller's list and object references as given, so later changes made by the
        /// caller are visible here; isCustomSend is false unless it is passed.
        /// </summary>
        public TalvidorPath2(List<TalvidorPathItem2> _paths,  List<TalvidorBin> _bins, TalvidorMaterial _material, double _thickness, List<TalvidorScrew> _screws, List<TalvidorHolePoint> _holePoints,List<TalvidorSheetLabel> _sheetLabels, TalvidorFinish _finish, bool _nesting, bool _screw, bool _tab, bool _isCustomSend = false)
        {
            paths = _paths;
            bins = _bins;
            material = _material;
            thickness = _thickness;
            plugin = new TalvidorPluginInfo();
            screws = _screws;
            holePoints = _holePoints;
            sheetLabels = _sheetLabels;
            finish = _finish;
            nesting = _nesting;
            screw = _screw;
            tab = _tab;
            isCustomSend = _isCustomSend;
        }
    }

    // SDP1形式
    public class TalvidorPath
    {
        public TalvidorPluginInfo plugin { get; set; }
        public List<TalvidorPathItem> paths { get; set; }
        public List<TalvidorBin> bins { get; set; }
        /// <summary>
        /// In this older format the material is a TalvidorBin (width, depth, price), not a
        /// TalvidorMaterial.
        /// </summary>
        public TalvidorBin material { get; set; }
        public int thickness { get; set; }

        /// <summary>
        /// Unlike the newer format, this constructor takes no screws, finish or flags, because
        /// those fields do not exist on this class.
        /// </summary>
        public TalvidorPath(List<TalvidorPathItem> _paths, List<TalvidorBin> _bins, TalvidorBin _material, int _thickness)
        {
            paths = _paths;
            bins = _bins;
            material = _material;
            thickness = _thickness;
            plugin = new TalvidorPluginInfo();
        }
    }

    public class TalvidorPluginInfo
    {
        public string version { get; set; }
        public string platform { get; set; }

        public TalvidorPluginInfo()
        {
            // The version is read when the object is built, so each path records the plugin
            // version running at its construction.
            this.version = TalvidorToolsPlugin.GetCurrentVersion();
            // The platform is fixed for every object this constructor makes.
            this.platform = "Rhinoceros";
        }
    }

    public class TalvidorFinish
    {
        public bool burr { get; set; }
        public bool sanding { get; set; }
        public TalvidorFinish(bool _burr, bool _sanding)
        {
            this.burr = _burr;
            this.sanding = _sanding;
        }
    }

    public class TalvidorPocketPath
    {
        /// <summary>
        /// Both lists start empty: ex_pocket is one ring of points and in_pocket is a list of
        /// rings.
        /// </summary>
        public TalvidorPocketPath()
        {
            this.ex_pocket = new List<TalvidorCoord>();
            this.in_pocket = new List<List<TalvidorCoord>>();
        }
        public List<TalvidorCoord> ex_pocket { get; set; }     // ポケットパスの外形
        public List<List<TalvidorCoord>> in_pocket { get; set; }    // ポケットパスの内形
    }

    public class TalvidorPathItem
    {
        public string name { get; set; }    // パスの名前
        public string label { get; set; }   // 切り抜かないパスの名前
        public int num { get; set; }        // ソートに使用, 数値が小さいほど前にソートされる
        
        public double[] start_point { get; set; }   // ラベルを描く場所
        public double font_size { get; set; }      // ラベルの文字の高さ
        public double font_angle { get; set; }      // ラベルを描く方向

        public List<TalvidorCoord> ex_path { get; set; }   // パスの外形
        public List<List<TalvidorCoord>> in_paths { get; set; }    // パスの内形

        public List<TalvidorPocketPath> pocket { get; set; }   // ポケットパス
        public List<double> po_deepness { get; set; }   // ポケットパスを切る深さ

        public List<List<TalvidorCoord>> single_paths { get; set; }    // レーザー彫刻パス
        public List<double> single_deepness { get; set; }   // レーザー彫刻する深さ

        /// <summary>
        /// Starts empty; each entry pairs an id with a data string.
        /// </summary>
        public List<TalvidorSTL> stl { get; set; }

        /// <summary>
        /// Only naming and label placement come in as arguments; every geometry and depth list
        /// starts empty for callers to append to.
        /// </summary>
        public TalvidorPathItem(string _name, string _label, int _num, double[] _start_point, double _font_size, double _font_angle)
        {
            this.name = _name;
            this.label = _label;
            this.num = _num;
            this.start_point = _start_point;
            this.font_size = _font_size;
            this.font_angle = _font_angle;
            this.ex_path = new List<TalvidorCoord>();
            this.in_paths = new List<List<TalvidorCoord>>();
            this.pocket = new List<TalvidorPocketPath>();
            this.po_deepness = new List<double>();
            this.single_paths = new List<List<TalvidorCoord>>();
            this.single_deepness = new List<double>();
            this.stl = new List<TalvidorSTL>();
        }
    }

    /// <summary>
    /// Has the same shape as TalvidorPathItem plus a sheet index, 3D points in single_3d and a tabs
    /// record.
    /// </summary>
    public class TalvidorPathItem2
    {
        public string name { get; set; }    // パスの名前
        public string label { get; set; }   // 切り抜かないパスの名前
        public int num { get; set; }        // ソートに使用, 数値が小さいほど前にソートされる

        public double[] start_point { get; set; }   // ラベルを描く場所
        public double font_size { get; set; }      // ラベルの文字の高さ
        public double font_angle { get; set; }      // ラベルを描く方向
        public int sheet { get; set; }  // 所属するシート

        public List<TalvidorCoord> ex_path { get; set; }   // パスの外形
        public List<List<TalvidorCoord>> in_paths { get; set; }    // パスの内形

        public List<TalvidorPocketPath> pocket { get; set; }   // ポケットパス
        public List<double> po_deepness { get; set; }   // ポケットパスを切る深さ

        public List<List<TalvidorCoord>> single_paths { get; set; }    // レーザー彫刻パス
        public List<double> single_deepness { get; set; }   // レーザー彫刻する深さ
        public List<List<TalvidorCoord3>> single_3d { get; set; }
        public TalvidorTabs tabs { get; set; }

        public List<TalvidorSTL> stl { get; set; }

        public TalvidorPathItem2(string _name, string _label, int _num, double[] _start_point, double _font_size, double _font_angle, int _sheet)
        {
            this.name = _name;
            this.label = _label;
            this.num = _num;
            this.start_point = _start_point;
            this.font_size = _font_size;
            this.font_angle = _font_angle;
            this.ex_path = new List<TalvidorCoord>();
            this.in_paths = new List<List<TalvidorCoord>>();
            this.pocket = new List<TalvidorPocketPath>();
            this.po_deepness = new List<double>();
            this.single_paths = new List<List<TalvidorCoord>>();
            this.single_deepness = new List<double>();
            this.single_3d = new List<List<TalvidorCoord3>>();
            // Tabs start with an empty request type and empty result lists instead of null.
            this.tabs = new TalvidorTabs();
            this.stl = new List<TalvidorSTL>();
            // sheet is the only value beyond the SDP1 constructor's arguments.
            this.sheet = _sheet;
        }
    }

    /// <summary>
    /// Holds an integer id and a data string, both stored as given.
    /// </summary>
    public class TalvidorSTL
    {
        public int id { get; set; }
        public string data { get; set; }

        public TalvidorSTL(int id, string data)
        {
            this.id = id;
            this.data = data;
        }
    }

    public class TalvidorCoord
    {
        public TalvidorCoord(double _x, double _y)
        {
            this.x = _x;
            this.y = _y;
        }

        /// <summary>
        /// Keeps only X and Y of the point's location; for a point at (3, 4, 5) this yields x 3, y
        /// 4.
        /// </summary>
        public TalvidorCoord(Rhino.Geometry.Point pt)
        {
            this.x = pt.Location.X;
            this.y = pt.Location.Y;
        }

        public double x { get; set; }
        public double y { get; set; }
    }

    public class TalvidorCoord3
    {
        public TalvidorCoord3(double _x, double _y, double _z)
        {
            this.x = _x;
            this.y = _y;
            this.z = _z;
        }

        /// <summary>
        /// Keeps all three coordinates of the point's location.
        /// </summary>
        public TalvidorCoord3(Rhino.Geometry.Point pt)
        {
            this.x = pt.Location.X;
            this.y = pt.Location.Y;
            this.z = pt.Location.Z;
        }
        public double x { get; set; }
        public double y { get; set; }
        public double z { get; set; }
    }

    /// <summary>
    /// Integer width, depth and price; the same type serves as the bins list and as SDP1's
    /// material.
    /// </summary>
    public class TalvidorBin
    {
        public int width { get; set; }
        public int depth { get; set; }
        public int price { get; set; }

        public TalvidorBin(int _width, int _depth, int _price)
        {
            this.width = _width;
            this.depth = _depth;
            this.price = _price;
        }
    }

    /// <summary>
    /// Identifies a material by id, with its price and integer xy, z and rotation speeds.
    /// </summary>
    public class TalvidorMaterial
    {
        public int id { get; set; }
        public int price { get; set; }
        public int xy_speed { get; set; }
        public int z_speed { get; set; }
        public int rotation_speed { get; set; }

        public TalvidorMaterial(int _id, int _price, int _xy_speed, int _z_speed, int _rotation_speed)
        {
            id = _id;
            price = _price;
            xy_speed = _xy_speed;
            z_speed = _z_speed;
            rotation_speed = _rotation_speed;
        }
    }

    public class TalvidorTabs
    {
        public TalvidorTabsRequest request { get; set; }
        public TalvidorTabsResult result { get; set; }
        /// <summary>
        /// Both parts are created here, so request and result are non-null right after
        /// construction.
        /// </summary>
        public TalvidorTabs()
        {
            request = new TalvidorTabsRequest();
            result = new TalvidorTabsResult();
        }
    }

    public class TalvidorTabsRequest
    {
        public string type { get; set; }
        public TalvidorTabsRequest()
        {
            // The default tab type is an empty string, not null.
            type = "";
        }
    }

    public class TalvidorTabsResult
    {
        public List<TalvidorTab> exterior { get; set; }
        /// <summary>
        /// interior is a list of tab lists, one level deeper than exterior, so each inner list
        /// groups its own tabs.
        /// </summary>
        public List<List<TalvidorTab>> interior { get; set; }
        public TalvidorTabsResult()
        {
            exterior = new List<TalvidorTab>();
            interior = new List<List<TalvidorTab>>();
        }
    }

    public class TalvidorTab
    {
        public string type { get; set; }
        public double x { get; set; }
        public double y { get; set; }
        public TalvidorTab(string _type, double _x, double _y)
        {
            type = _type;
            x = _x;
            y = _y;
        }
        /// <summary>
        /// Like TalvidorCoord, this overload drops the Z of the point's location.
        /// </summary>
        public TalvidorTab(string _type, Rhino.Geometry.Point pt)
        {
            type = _type;
            x = pt.Location.X;
            y = pt.Location.Y;
        }
    }

    /// <summary>
    /// Assigns a list of positions to one sheet index; the list reference is stored as given.
    /// </summary>
    public class TalvidorScrew
    {
        public int sheet { get; set; }
        public List<TalvidorCoord> position { get; set; }

        public TalvidorScrew(int _sheet, List<TalvidorCoord> _position)
        {
            sheet = _sheet;
            position = _position;
        }
    }

    /// <summary>
    /// Has the same sheet-plus-positions shape as TalvidorScrew, kept as its own type.
    /// </summary>
    public class TalvidorHolePoint
    {
        public int sheet { get; set; }
        public List<TalvidorCoord> position { get; set; }

        public TalvidorHolePoint(int _sheet, List<TalvidorCoord> _position)
        {
            sheet = _sheet;
            position = _position;
        }
    }

    /// <summary>
    /// Attaches a text label to a sheet index.
    /// </summary>
    public class TalvidorSheetLabel
    {
        public int sheet { get; set; }
        public string label { get; set; }

        public TalvidorSheetLabel(int _sheet, string _label)
        {
            sheet = _sheet;
            label = _label;
        }
    }

    public class TalvidorCost
    {
        public int cost { get; set; }
        public int cost_cutting { get; set; }
        public int cost_sheet { get; set; }
        public int design_loyalty { get; set; }
        /// <summary>
        /// The ratios are floats while every amount is an integer.
        /// </summary>
        public float design_loyalty_ratio { get; set; }
        public int owner_margin { get; set; }
        public float owner_margin_ratio { get; set; }
        public int system_fee { get; set; }
        public float system_fee_ratio { get; set; }
        public int total_cost { get; set; }

        /// <summary>
        /// Each amount and ratio is stored in the given order, with no totals computed here.
        /// </summary>
        public TalvidorCost(int _cost, int _cost_cutting, int _cost_sheet, int _design_loyalty, float _design_loyalty_ratio, int _owner_margin, float _owner_margin_ratio, int _system_fee, float _system_fee_ratio, int _total_cost)
        {
            cost = _cost;
            cost_cutting = _cost_cutting;
            cost_sheet = _cost_sheet;
            design_loyalty = _design_loyalty;
            design_loyalty_ratio = _design_loyalty_ratio;
            owner_margin = _owner_margin;
            owner_margin_ratio = _owner_margin_ratio;
            system_fee = _system_fee;
            system_fee_ratio = _system_fee_ratio;
            total_cost = _total_cost;
        }
    }

    public class TalvidorResponse
    {
        /// <summary>
        /// No constructor is declared, so every property stays null until it is assigned.
        /// </summary>
        public string version { get; set; }
        public string zip { get; set; }
        public List<string> sbps { get; set; }
        public TalvidorCost cost { get; set; }
    }
}
