using System.Collections.Generic;
using System.Linq;
using RootPro.RootProCAD;
using RootPro.RootProCAD.Command;
using RootPro.RootProCAD.Geometry;
using Xunit;

namespace RCAddInCenterLineCS.Tests
{
    //本物のAppAddInをホストの代役に読み込み、ユーザーと同じ入力でマクロ「中心線」を実行する
    public class CenterLineTests
    {
        private readonly Host host = new Host();
        private readonly AppAddIn addIn = new AppAddIn();

        /// <summary>
        /// xUnit makes a new instance for each test, so no host, drawing or undo stack is shared
        /// between tests.
        /// </summary>
        public CenterLineTests()
        {
            host.Load(addIn);
        }

        private ShapeCollection Shapes => host.ActiveDocument.CurrentDrawing.Shapes;

        private Point2d P(double x, double y) => host.Geometry.CreatePoint(x, y);

        private Command RunMacro()
        {
            host.CommandManager.RunMacroCommand("中心線");
            return host.CommandManager.RunningCommand;
        }

        private void Run(Shape shape1, Point2d pick1, Shape shape2, Point2d pick2, Point2d start, Point2d end)
        {
            Command command = RunMacro();
            command.InputShape(0, shape1, pick1);
            command.InputShape(1, shape2, pick2);
            command.InputPoint(2, start);
            command.InputPoint(3, end);
        }

        private void AssertLastLine(double x1, double y1, double x2, double y2)
        {
            LineShape line = (LineShape)Shapes.Last();
            // Rounding to 6 places absorbs floating-point error, as with the 8.660254 inputs
            // below.
            Assert.Equal(new[] { x1, y1, x2, y2 }, new[] { line.StartPoint.X, line.StartPoint.Y, line.EndPoint.X, line.EndPoint.Y }.Select(v => System.Math.Round(v, 6)));
        }

        [Fact]
        public void LoadRegistersTheMacroAndTheCommandWithFourInputsAndUnloadRemovesBoth()
        {
            Command command = RunMacro();
            Assert.Equal("中心線", command.Name);
            Assert.Equal(new[] { "図形 1", "図形 2", "始点", "終点" }, command.ParameterGroups.Select(group => group.Name));
            Assert.All(new[] { 0, 1 }, id => Assert.IsType<ShapeParameterItem>(command.GetParameterItemByID(id)));
            Assert.All(new[] { 2, 3 }, id => Assert.IsType<PointParameterItem>(command.GetParameterItemByID(id)));

            host.Unload(addIn);
            // After Unload, both lookups find no key, which shows the add-in removed the macro and
            // the command.
            Assert.Throws<KeyNotFoundException>(() => host.CommandManager.RunMacroCommand("中心線"));
            Assert.Throws<KeyNotFoundException>(() => host.CommandManager.ExecuteCommand("RootPro.AddIn.CenterLineCommand"));
        }

        [Fact]
        public void TwoParallelLinesGiveTheirMidLineAsOneUndoUnit()
        {
            LineShape line1 = Shapes.AddLine(P(0, 0), P(10, 0));
            LineShape line2 = Shapes.AddLine(P(10, 4), P(0, 4));
            Run(line1, P(1, 0), line2, P(1, 4), P(2, 0), P(8, 4));
            // The lines lie at y=0 and y=4 and run in opposite directions; the mid-line is y=2,
            // and the ends are the points (2,0) and (8,4) moved onto it.
            AssertLastLine(2, 2, 8, 2);

            // A single Undo removes only the center line, so the add-in drew it inside one undo
            // unit.
            host.ActiveDocument.UndoManager.Undo();
            Assert.Equal(new Shape[] { line1, line2 }, Shapes);
        }

        [Fact]
        public void TwoCrossingLinesGiveTheBisectorOfTheirAcuteAngle()
        {
            //二等分線が垂直な場合
            LineShape line1 = Shapes.AddLine(P(0, 0), P(5, 8.660254));
            // The lines rise at 60° and 120° and meet at (10, 17.32); the bisector of their acute
            // angle is x=10.
            LineShape line2 = Shapes.AddLine(P(20, 0), P(15, 8.660254));
            Run(line1, P(2.5, 4.330127), line2, P(17.5, 4.330127), P(10, 0), P(10, 17));
            AssertLastLine(10, 0, 10, 17);

            //方向の差が90度を超える場合
            line1 = Shapes.AddLine(P(0, 0), P(3, 1));
            // The directions (3,1) and (-3,1) differ by about 143°, so the acute-angle bisector is
            // horizontal, y=1, through the meeting point (3,1); (0,5) and (6,-2) map to (0,1) and
            // (6,1).
            line2 = Shapes.AddLine(P(6, 0), P(3, 1));
            Run(line1, P(1.5, 0.5), line2, P(4.5, 0.5), P(0, 5), P(6, -2));
            AssertLastLine(0, 1, 6, 1);
        }

        [Fact]
        public void TwoPerpendicularLinesTakeTheBisectorThatThePicksChoose()
        {
            LineShape line1 = Shapes.AddLine(P(0, 0), P(10, 0));
            LineShape line2 = Shapes.AddLine(P(5, -5), P(5, 5));
            // The picks (8,0) and (5,3) choose the +x,+y quarter around (5,0), giving the bisector
            // y=x-5; projecting (2,-1) and (10,3) onto it gives (3,-2) and (9,4).
            Run(line1, P(8, 0), line2, P(5, 3), P(2, -1), P(10, 3));
            AssertLastLine(3, -2, 9, 4);
            // Picking (5,-3) chooses the bisector y=5-x instead; the same points project to (4,1)
            // and (6,-1).
            Run(line1, P(8, 0), line2, P(5, -3), P(2, -1), P(10, 3));
            AssertLastLine(4, 1, 6, -1);
        }

        [Fact]
        public void ALineAndACircleInEitherOrderGiveTheLineHalfwayToTheCirclesNearestEdge()
        {
            LineShape line = Shapes.AddLine(P(0, 0), P(10, 0));
            CircleShape circle = Shapes.AddCircle(P(5, 6), 2);
            // The circle's nearest edge to y=0 is y=4 (6-2), so the center line is y=2.
            Run(line, P(1, 0), circle, P(5, 8), P(1, 9), P(9, -3));
            AssertLastLine(1, 2, 9, 2);
            Run(circle, P(5, 8), line, P(1, 0), P(1, 9), P(9, -3));
            AssertLastLine(1, 2, 9, 2);
        }

        [Fact]
        public void TwoCirclesGiveThePerpendicularBisectorOfTheGapBetweenTheirEdges()
        {
            //縁の点が水平に並ぶ場合
            CircleShape circle1 = Shapes.AddCircle(P(0, 0), 1);
            CircleShape circle2 = Shapes.AddCircle(P(10, 0), 3);
            // The facing edges are at x=1 (0+1) and x=7 (10-3), so the result is the vertical x=4
            // through the gap's midpoint.
            Run(circle1, P(1, 0), circle2, P(7, 0), P(5, -5), P(5, 5));
            AssertLastLine(4, -5, 4, 5);
        }

        [Fact]
        public void NothingIsDrawnUntilTheEndPointComesAndASecondRunDrawsOneLineMore()
        {
            LineShape line1 = Shapes.AddLine(P(0, 0), P(10, 0));
            LineShape line2 = Shapes.AddLine(P(0, 4), P(10, 4));
            Command command = RunMacro();
            command.InputShape(0, line1, P(1, 0));
            command.InputShape(1, line2, P(1, 4));
            command.InputPoint(2, P(2, 0));
            // After three inputs, only the two input lines are in the drawing.
            Assert.Equal(2, Shapes.Count);
            command.InputPoint(3, P(8, 4));
            Assert.Equal(3, Shapes.Count);

            // The first command has finished, so RunMacro starts a new one, and it adds exactly
            // one more line.
            Run(line1, P(1, 0), line2, P(1, 4), P(2, 0), P(8, 4));
            Assert.Equal(4, Shapes.Count);
        }
    }
}
