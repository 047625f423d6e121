/*
 * Builds polyline outlines of a text label from glyph coordinates stored in an embedded JSON font.
 * The constructor loads the font and sets spacing. GetPaths is the entry point: it sets the
 * minimum scale, and then font_by_item lays out each name. get_name places glyphs side by side in
 * font units, and deform_font scales them, rotates them about the world origin and moves them to
 * start_point. A warning string reports when the size was raised.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Rhino.Geometry;
using System.Reflection;

namespace AlvoZo
{

    internal class NameFont
    {
        public string name, font_type;
        public Point3d start_point;
        public int part_num;
        public double size, angle;
        public double mill = 6.35; // mill wide 
        public FontData fontData;
        /// <summary>
        /// Font coordinates are treated as drawn at this size, so a size of 100 uses them unscaled
        /// and 50 halves them.
        /// </summary>
        public double defalt_letter_size = 100;
        public List<PolylineCurve> draw_paths = new List<PolylineCurve>();
        public double space, minimum_scale;

        /// <summary>
        /// Throws when no embedded resource name ends with font.json. Single also throws unless
        /// exactly one font entry matches _font_type.
        /// </summary>
        public NameFont(string _name, Point3d _start_point, int _part_num, double _size, double _angle, double _mill = 6.35, string _font_type = "Comfortaa")
        {
            // JSONファイルを埋め込みリソースから読み込む
            Assembly assembly = Assembly.GetExecutingAssembly();
            string resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(r => r.EndsWith("font.json"));

            if (resourceName == null)
            {
                throw new Exception("埋め込みリソースにfont.jsonファイルが見つかりません。");
            }

            string jsonContent;
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            using (StreamReader reader = new StreamReader(stream))
            {
                jsonContent = reader.ReadToEnd();
            }

            List<FontData> fontDatas = JsonConvert.DeserializeObject<List<FontData>>(jsonContent);

            this.fontData = fontDatas.Single(f => f.font == _font_type);

            this.name = _name;
            this.start_point = _start_point;
            this.size = _size;
            this.angle = _angle;
            this.part_num = _part_num;
            this.font_type = _font_type;

            this.mill = _mill;
            // With the default mill of 6.35, the gap between glyphs is 31.75 font units, applied
            // before scaling.
            this.space = this.mill * 5;
        }

        /// <summary>
        /// Lays out part_num copies of the name, suffixed _00 to _09 and then _10 onward when
        /// part_num exceeds 1. Every copy gets the same start_point, angle and scale, computed from
        /// the unsuffixed name. A part_num of 0 or less yields no paths and an empty warning.
        /// </summary>
        public string font_by_item()
        {
            string warningMsg = "";
            string new_name = "";

            draw_paths = new List<PolylineCurve>();
            List<PolylineCurve> paths = new List<PolylineCurve>();

            string origin_letter = name;

            for(int i = 0; i < part_num; i++)
            {
                if(part_num > 1)
                {
                    //part_nameは数字とq_errorで名称のアルファベット部分をだす。
                    if(i < 10){
                        new_name = origin_letter + "_0" + i.ToString();
                    }else if(i >= 10){
                        new_name = origin_letter + "_" + i.ToString();
                    }

                }else{
                    // PartNumberが1以下なら元の名前で良いので別途指定しておく
                    new_name = origin_letter;
                }

                //始めは文字の大きさを1と捉えて、文字数分のパスを決める（オリジナルのパス）
                double scale_factor = _scale_factor(origin_letter, size, out warningMsg);
                List<PolylineCurve> base_paths = new List<PolylineCurve>();
                double shift_x = 0;
                // A missing glyph leaves base_paths empty, so that copy adds nothing.
                get_name(new_name, out shift_x, out base_paths);

                paths.AddRange(deform_font(base_paths, shift_x, start_point, angle, scale_factor));
            }
            draw_paths.AddRange(paths);

            return warningMsg;
        }
        /// <summary>
        /// Places each glyph's strokes along X from 0, and shift_x returns the total width. With a
        /// space of 31.75 and widths of 60 and 50, the second glyph starts at 91.75 and shift_x
        /// ends at 141.75. A glyph missing from the font returns an empty list, which drops the
        /// glyphs already placed.
        /// </summary>
        public void get_name(string name_letter,out double shift_x, out List<PolylineCurve> base_paths){
                List<PolylineCurve> paths = new List<PolylineCurve>();

                shift_x = 0; double now_shift;
                for (int i = 0; i < name_letter.Length; i++)
                {
                    char ch = name_letter[i];
                    string char_type = "";
                    
                    // Digits are checked first and uppercase letters second. Everything else,
                    // including spaces and punctuation, is looked up as small.
                    if(char.IsNumber(ch))
                    {
                        char_type = "number";
                    }
                    else if (char.IsUpper(ch))
                    {
                        char_type = "capital";
                    }
                    else
                    {
                        char_type = "small";
                    }
                    
                    var fontChara = fontData.GetFontCharacter(char_type, ch.ToString());
                    if (fontChara == null)
                    { 
                        base_paths = new List<PolylineCurve>();
                        return;

                    }

                    List<List<Point3d>> coords = fontChara.GetCoords();

                    now_shift = 0;
                    foreach (var pts in coords)
                        {
                            PolylineCurve tmp_ply = new PolylineCurve(pts);
                            Vector3d move_vec = new Vector3d(shift_x, 0, 0);

                            //Duplicateじゃないと元が動いてしまう。
                            PolylineCurve moved_ply = (PolylineCurve)tmp_ply.Duplicate();
                            moved_ply.Translate(move_vec);
                            paths.Add(moved_ply);

                            // Width is taken from all strokes of the glyph together.
                            now_shift = _shift_size(new PolylineCurve(coords.SelectMany(stroke => stroke)));
                        }

                    shift_x += now_shift + space;

                }
                // Removes the gap after the last glyph, so shift_x is the drawn width.
                shift_x -= space;
                base_paths = paths;
            }

        /// <summary>
        /// Divides size by defalt_letter_size and raises the result to minimum_scale when it is
        /// smaller. The warning is empty unless the factor was raised.
        /// </summary>
        public double _scale_factor(string name, double size, out string warningMsg){
            double scale_factor = size / defalt_letter_size; // 100: default letter size

            if(scale_factor < minimum_scale){ // if minimum of scaling factor is under minimum_scale, set minimum_scale
                scale_factor = minimum_scale;
                warningMsg = name + ": WARNING PRINT SPACE IS TOO SMALL (" + scale_factor.ToString() + ")";

            }else{
                warningMsg = ""; 

            }

            return scale_factor;
        }
        public void _calc_minimum_scale(){
            // minimumはミリンボーン二つ分
            double min_space = mill * 3 + mill * 1.5;
            // min_space is 4.5 mill widths. With mill 6.35 that is 28.575, so minimum_scale is
            // 0.28575 and any size below 28.575 is raised.
            minimum_scale = min_space / defalt_letter_size;
        }

        public double _shift_size(PolylineCurve path){
            BoundingBox bound_box = path.GetBoundingBox(true); // path: 文字の大きさを表すため1で。あとでscale_factorを２かける。

            return bound_box.Max.X - bound_box.Min.X; // shift_x(次の文字位置X)
        }

        /// <summary>
        /// Changes each path in place and returns the same objects. Scaling and rotation pivot on
        /// the world origin, where the glyphs were laid out. The move to start_point comes last, so
        /// it is neither scaled nor rotated, and start_point's Z is ignored.
        /// </summary>
        public List<PolylineCurve> deform_font(List<PolylineCurve> base_paths, double shift_x, Point3d start_point, double rotation_angle, double scale_factor){
            rotation_angle = rotation_angle * Math.PI / 180;// 180° →3.14
            List<PolylineCurve> paths = new List<PolylineCurve>();

            for (int i = 0; i < base_paths.Count; i++)
            {
                PolylineCurve path = base_paths[i];
                // 変形
                // 拡大
                path.Scale(scale_factor);

                // 回転
                path.Rotate(rotation_angle, new Vector3d(0, 0, 1), new Point3d(0, 0, 0));

                // 移動
                path.Translate(new Vector3d(start_point.X, start_point.Y, 0));
                paths.Add(path);
            }
            return paths;
        }

        public List<PolylineCurve> GetPaths(out string warningMsg)
        {
            // Calling font_by_item directly leaves minimum_scale at 0, so no positive size is
            // raised.
            _calc_minimum_scale(); // sizeの最低(規定値はclass変数=minimum_scale)を設定。

            warningMsg = font_by_item();
            return draw_paths;
        }
    }
}
