/*
 * Drives the center-line macro from standard input and prints the resulting drawing. Each input
 * line is a word (line, circle or point) followed by numbers. If no command is running, the macro
 * 中心線 is started again. A line or circle is added to the drawing and given, with a pick point, to
 * the next empty shape input; a point goes to the next empty point input. At end of input the
 * add-in is unloaded and the drawing's shapes are printed in the order they were added.
 */
using System;
using System.Globalization;
using System.Linq;
using RootPro.RootProCAD;
using RootPro.RootProCAD.Command;
using RootPro.RootProCAD.Geometry;

namespace RCAddInCenterLineCS.Example
{
    //RootPro CADの役：AppAddInを読み込み、マクロ「中心線」に標準入力の図形と点を渡し、最後に図面の全図形を出力する
    internal static class Program
    {
        private static void Main()
        {
            Host host = new Host();
            AppAddIn addIn = new AppAddIn();
            host.Load(addIn);
            ShapeCollection shapes = host.ActiveDocument.CurrentDrawing.Shapes;
            string text;
            while ((text = Console.ReadLine()) != null)
            {
                string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                // The first word is skipped; invariant culture makes "1.5" parse the same in every
                // locale, and a non-number throws.
                double[] values = words.Skip(1).Select(word => double.Parse(word, CultureInfo.InvariantCulture)).ToArray();
                Point2d Point(int index) => host.Geometry.CreatePoint(values[index], values[index + 1]);

                //コマンドが終了していれば、マクロを再び実行
                if (host.CommandManager.RunningCommand == null) host.CommandManager.RunMacroCommand("中心線");
                Command command = host.CommandManager.RunningCommand;
                switch (words[0])
                {
                    case "line":
                        command.InputShape(NextEmptyID<ShapeParameterItem>(command), shapes.AddLine(Point(0), Point(2)), Point(4));
                        break;
                    case "circle":
                        // For "circle 5 6 2 5 8": center (5,6), radius values[2]=2, pick point
                        // Point(3)=(5,8).
                        command.InputShape(NextEmptyID<ShapeParameterItem>(command), shapes.AddCircle(Point(0), values[2]), Point(3));
                        break;
                    case "point":
                        command.InputPoint(NextEmptyID<PointParameterItem>(command), Point(0));
                        break;
                }
            }
            // The printed list holds the input shapes and any lines the command drew, in drawing
            // order.
            host.Unload(addIn);
            foreach (Shape shape in shapes)
            {
                LineShape line = shape as LineShape;
                CircleShape circle = shape as CircleShape;
                // Any shape that is not a LineShape is printed as a circle.
                Console.WriteLine(line != null
                    ? "line " + Format(line.StartPoint.X, line.StartPoint.Y, line.EndPoint.X, line.EndPoint.Y)
                    : "circle " + Format(circle.Center.X, circle.Center.Y, circle.Radius));
            }
        }

        //次の空の入力の識別子
        private static int NextEmptyID<T>(Command command) where T : ParameterItem
        {
            // Groups are searched in order, so inputs fill the slots in group order; First throws
            // if no empty item of type T remains.
            return command.ParameterGroups.Select(group => group.CurrentItem).First(item => item.IsEmpty && item is T).ID;
        }

        private static string Format(params double[] values)
        {
            // Adding 0.0 turns a rounded -0 into +0, so "-0" is never printed; the format drops
            // trailing zeros, so 2.0000001 prints as "2".
            return string.Join(" ", values.Select(value => (Math.Round(value, 6) + 0.0).ToString("0.######", CultureInfo.InvariantCulture)));
        }
    }
}
