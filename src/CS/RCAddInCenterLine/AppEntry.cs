/*
 * Adds a center-line command to RootProCAD that asks for two shapes, lines or circles, plus a
 * start point and an end point, then draws a line midway between the two shapes. Startup registers
 * the command with four parameters, looked up later by IDs 0 to 3, and a macro that runs it. Begin
 * and End attach and detach the parameter handler. Once all four parameters are filled, the
 * handler calls CreateCenterLine inside one undo unit. CreateCenterLine picks a geometry path by
 * shape kind and trims the result to where the two chosen points project onto it.
 */
using System;
using System.AddIn;
using System.ComponentModel;
using RootPro.RootProCAD;
using RootPro.RootProCAD.Command;
using RootPro.RootProCAD.Geometry;
using System.Diagnostics;

namespace RCAddInCenterLineCS
{
    /// <summary>
    /// The host builds the add-in, and FinishInitialization and OnShutdown below raise Startup and
    /// Shutdown.
    /// </summary>
    [AddIn("AppAddIn", Version = "1.0", Publisher = "", Description = "")]
    public sealed class AppAddIn : ApplicationEntryPoint
    {
        //このAddInクラスがRootProに読み込まれて初期化が終わると呼ばれます。
        private void AppAddIn_Startup(object sender, EventArgs e)
        {
            //マクロコマンドを作成
            CommandManager.AddMacroCommand("中心線", new MacroCommandCallback(MacroCommand));

            //コマンドオブジェクトを作成
            Command command = CommandManager.AddCommand(CenterLineCommandName);
            command.Name = "中心線";
            // Adds two shape parameters with IDs 0 and 1. command_ParameterChanged reads them back
            // by these IDs, so the IDs must stay in step with it.
            for (int i = 0; i < 2; i++)
            {
                CommandParameterGroup group = command.ParameterGroups.Add(ParameterItemType.Shape, i, "図形 " + (i + 1));
                ShapeParameterItem item = (ShapeParameterItem)group.CurrentItem;
                item.ShapeTypeFilter = ShapeTypeFilters.LineBase;
                item.Description = "線分、又は円を指定します。";
            }
            // IDs 2 and 3 hold the start and end points. They are not endpoints taken as given:
            // CreateCenterLine projects each one onto the computed center line.
            command.ParameterGroups.Add(ParameterItemType.Point, 2, "始点");
            PointParameterItem posStart = (PointParameterItem)command.GetParameterItemByID(2);
            posStart.Description = "始点を指定します。";
            command.ParameterGroups.Add(ParameterItemType.Point, 3, "終点");
            PointParameterItem posEnd = (PointParameterItem)command.GetParameterItemByID(3);
            posEnd.Description = "終点を指定します。";
            // The ParameterChanged handler is attached only while the command runs. It is attached
            // in command_Begin and removed in command_End.
            command.Begin += new CommandBeginEventHandler(command_Begin);
            command.End += new EventHandler(command_End);
        }

        /// <summary>
        /// Undoes both registrations from Startup, using the same command name and the same
        /// callback method.
        /// </summary>
        private void AppAddIn_Shutdown(object sender, EventArgs e)
        {
            //コマンドを削除
            CommandManager.RemoveCommand(CenterLineCommandName);

            //マクロコマンドを削除
            CommandManager.RemoveMacroCommand(new MacroCommandCallback(MacroCommand));
        }

        /// <summary>
        /// FinishInitialization calls this before it raises Startup, so the Startup and Shutdown
        /// handlers are in place in time.
        /// </summary>
        private void InternalStartup()
        {
            //RootProCADから呼ばれるイベントを関連付けます。
            this.Startup += new EventHandler(AppAddIn_Startup);
            this.Shutdown += new EventHandler(AppAddIn_Shutdown);
        }

        private void MacroCommand()
        {
            //コマンドを実行
            CommandManager.ExecuteCommand(CenterLineCommandName);
        }

        private void command_Begin(Object sender, CommandBeginEventArgs e)
        {
            Command command = (Command)sender;
            command.ParameterChanged += new CommandParameterChangedEventHandler(command_ParameterChanged);
        }

        private void command_End(Object sender, EventArgs e)
        {
            Command command = (Command)sender;
            command.ParameterChanged -= new CommandParameterChangedEventHandler(command_ParameterChanged);
        }

        /// <summary>
        /// Runs on every parameter change. It does nothing until both shapes and both points are
        /// set, and while any of them is empty it returns and leaves the command waiting for more
        /// input.
        /// </summary>
        private void command_ParameterChanged(object sender, CommandParameterChangedEventArgs e)
        {
            Document doc = ActiveDocument;
            //コマンドオブジェクトを取得
            Command command = (Command)sender;

            //1つ目図形の識別子を取得
            ShapeParameterItem shapeItem1 = (ShapeParameterItem)command.GetParameterItemByID(0);
            if (!shapeItem1.IsEmpty)
            {
                //1つ目図形の図形オブジェクトを取得
                Shape shape1 = shapeItem1.Shape.Shape;
                //1つ目選択された位置
                Point2d pickPoint1 = shapeItem1.PickPoint;
                //2つ目図形の識別子を取得
                ShapeParameterItem shapeItem2 = (ShapeParameterItem)command.GetParameterItemByID(1);
                if (!shapeItem2.IsEmpty)
                {
                    //2つ目図形の図形オブジェクトを取得
                    Shape shape2 = shapeItem2.Shape.Shape;
                    //2つ目選択された位置
                    Point2d pickPoint2 = shapeItem2.PickPoint;
                    //始点の識別子を取得
                    PointParameterItem posItemStart = (PointParameterItem)command.GetParameterItemByID(2);
                    if (posItemStart.IsEmpty) return;
                    // Copies the picked coordinates into new points, so later changes never touch
                    // the parameter item's own point.
                    Point2d posStart = Geometry.CreatePoint(posItemStart.Point.X, posItemStart.Point.Y);
                    //終点の識別子を取得
                    PointParameterItem posItemEnd = (PointParameterItem)command.GetParameterItemByID(3);
                    if (posItemEnd.IsEmpty) return;
                    Point2d posEnd = Geometry.CreatePoint(posItemEnd.Point.X, posItemEnd.Point.Y);
                    Shape sortedShape1 = shape1;
                    Shape sortedShape2 = shape2;
                    // The pick points are also copied, so the swap below overwrites the copies and
                    // not the parameter items' points.
                    Point2d sortedPickPoint1 = Geometry.CreatePoint(pickPoint1.X, pickPoint1.Y);
                    Point2d sortedPickPoint2 = Geometry.CreatePoint(pickPoint2.X, pickPoint2.Y);
                    // Moves a line to the first slot whenever the second shape is a line. After
                    // this, shape1 is a line if either shape is one. CreateCenterLine's
                    // line-and-circle branch needs this, since it casts shape1 to LineShape and
                    // shape2 to CircleShape.
                    if (shape2 is LineShape)
                    {
                        sortedShape1 = shape2;
                        sortedShape2 = shape1;
                        sortedPickPoint1.X = pickPoint2.X;
                        sortedPickPoint1.Y = pickPoint2.Y;
                        sortedPickPoint2.X = pickPoint1.X;
                        sortedPickPoint2.Y = pickPoint1.Y;
                    }

                    //中心線を作成
                    doc.UndoManager.BeginUndoUnit();
                    // Done inside the undo unit, so one undo removes the drawn center line. In the
                    // two-line case that line is first added and then moved.
                    CreateCenterLine(sortedShape1, sortedShape2, posStart, posEnd , sortedPickPoint1, sortedPickPoint2);

                    //コマンドを終了
                    e.CommandState = CommandState.Finished;
                    // Removing and then re-adding the same handler leaves it subscribed.
                    // command_End removes it when the command ends.
                    command.ParameterChanged -= new CommandParameterChangedEventHandler(command_ParameterChanged);
                    command.ParameterChanged += new CommandParameterChangedEventHandler(command_ParameterChanged);
                    doc.UndoManager.EndUndoUnit();
                }
            }
        }


        /// <summary>
        /// Needs shape1 to be a line whenever either shape is one. For two lines, it moves the line
        /// that CreateAllocationLineShape already added and returns early. For the other cases, it
        /// finds one point on each shape facing the other and adds a new line on the perpendicular
        /// bisector of those two points.
        /// </summary>
        private void CreateCenterLine(Shape shape1, Shape shape2, Point2d pointStart, Point2d pointEnd ,Point2d pickPoint1, Point2d pickPoint2)
        {
            Document doc = ActiveDocument;
            Drawing drawing = doc.CurrentDrawing;
            Point2d point = Geometry.CreatePoint(0, 0);
            Point2d subPoint = Geometry.CreatePoint(0, 0);
            if (shape1 is LineShape)
            {
                if (shape2 is LineShape)
                {
                    //LineShapeの場合
                    LineShape tempShape = CreateAllocationLineShape(drawing, (LineShape)shape1, (LineShape)shape2, pickPoint1, pickPoint2);
                    //線分1の始点
                    Point2d p1 = Geometry.CreatePoint(tempShape.StartPoint.X, tempShape.StartPoint.Y);
                    //線分1の終点
                    Point2d p2 = Geometry.CreatePoint(tempShape.EndPoint.X, tempShape.EndPoint.Y);
                    // Projects the chosen points onto the infinite bisector line and makes them
                    // its new endpoints. No second line is added.
                    point = GetNearestPoint(p1, p2, pointStart);
                    subPoint = GetNearestPoint(p1, p2, pointEnd);
                    tempShape.StartPoint = point;
                    tempShape.EndPoint = subPoint;
                    return;
                }
                else
                {
                    //ラインとサークルの場合
                    LineShape line = (LineShape)shape1;
                    CircleShape circle = (CircleShape)shape2;
                    point = Geometry.CreatePoint(circle.Center.X, circle.Center.Y);
                    Point2d p1 = Geometry.CreatePoint(line.StartPoint.X, line.StartPoint.Y);
                    Point2d p2 = Geometry.CreatePoint(line.EndPoint.X, line.EndPoint.Y);
                    // Finds the foot of the perpendicular from the circle center to the line's
                    // infinite extension.
                    subPoint = GetNearestPoint(p1, p2, point);
                    // GetDirAngle gives the direction from the center to that foot. Stepping one
                    // radius along it lands on the circle point that faces the line. If the center
                    // lies on the line, the vector is zero and the angle is 0.
                    double angle = GetDirAngle(point, subPoint);
                    point.X = circle.Radius * Math.Cos(angle) + circle.Center.X;
                    point.Y = circle.Radius * Math.Sin(angle) + circle.Center.Y;
                }
            }
            else
            {
                //サークル同志の場合
                CircleShape circle1 = (CircleShape)shape1;
                CircleShape circle2 = (CircleShape)shape2;
                point = Geometry.CreatePoint(circle1.Center.X, circle1.Center.Y);
                subPoint = Geometry.CreatePoint(circle2.Center.X, circle2.Center.Y);
                // Faces the two circles toward each other. Example: center (0,0) with r=1 and
                // center (10,0) with r=2 give angle 0, point (1,0), and subPoint (10−2, 0) = (8,0)
                // using angle+π.
                double angle = GetDirAngle(point, subPoint);
                point.X = circle1.Radius * Math.Cos(angle) + circle1.Center.X;
                point.Y = circle1.Radius * Math.Sin(angle) + circle1.Center.Y;
                subPoint.X = circle2.Radius * Math.Cos(angle + Math.PI) + circle2.Center.X;
                subPoint.Y = circle2.Radius * Math.Sin(angle + Math.PI) + circle2.Center.Y;
            }
            // temp is the midpoint of the two facing points. p3 is temp shifted by the
            // (point→subPoint) vector turned 90°, so temp–p3 is the perpendicular bisector.
            // Continuing the circles example: temp (4.5,0), p3 (4.5,7), which is the line x=4.5.
            Point2d temp = Geometry.CreatePoint((point.X + subPoint.X) / 2, (point.Y + subPoint.Y) / 2);
            Point2d p3 = Geometry.CreatePoint(temp.X - (subPoint.Y - point.Y), temp.Y + (subPoint.X - point.X));
            // If point and subPoint coincide, p3 equals temp and GetNearestPoint divides 0 by 0,
            // giving NaN coordinates.
            Point2d start = GetNearestPoint(p3, temp, pointStart);
            Point2d end = GetNearestPoint(p3, temp, pointEnd);
            
            drawing.Shapes.AddLine(start, end);
        }

        //点PをA,Bからなる線分に一番近い点を取得する
        private Point2d GetNearestPoint(Point2d A, Point2d B, Point2d P)
        {
            Point2d AP = Geometry.CreatePoint(0, 0);
            Point2d AB = Geometry.CreatePoint(0, 0);
            AB.X = B.X - A.X;
            AB.Y = B.Y - A.Y;
            AP.X = P.X - A.X;
            AP.Y = P.Y - A.Y;

            double ratio = (AB.X * AP.X + AB.Y * AP.Y) / (AB.X * AB.X + AB.Y * AB.Y);
            Point2d nearestPoint = Geometry.CreatePoint(0, 0);
            nearestPoint.X = A.X + ratio * AB.X;
            nearestPoint.Y = A.Y + ratio * AB.Y;
            return nearestPoint;
        }

        //求めた起点座標と終点から、配分線分オブジェクトを作成する
        public LineShape CreateAllocationLineShape(Drawing drawing, LineShape line1, LineShape line2, Point2d pickPoint1, Point2d pickPoint2)
        {
            #region 各線分オブジェクトの座標を取得
            double p1x = line1.StartPoint.X;
            double p1y = line1.StartPoint.Y;
            double p2x = line1.EndPoint.X;
            double p2y = line1.EndPoint.Y;
            double p3x = line2.StartPoint.X;
            double p3y = line2.StartPoint.Y;
            double p4x = line2.EndPoint.X;
            double p4y = line2.EndPoint.Y;
            #endregion
            //以下配分線分座標計算に使用
            Point2d p5;
            Point2d p6;
            if (this.IsParallelLine(line1, line2))
            {
                #region 線分Bの始点（p3）と終点（p4）を入れ替える
                // For parallel lines, swaps line2's ends when its start is farther from line1's
                // start, so each end pairs with the nearer end of line1. Example: line1
                // (0,0)-(10,0) and line2 (10,4)-(0,4): √116 > 4, so the ends swap, and p5 = (0,2),
                // p6 = (10,2).
                if (Math.Sqrt(Math.Pow(p1x - p3x, 2) + Math.Pow(p1y - p3y, 2)) > Math.Sqrt(Math.Pow(p1x - p4x, 2) + Math.Pow(p1y - p4y, 2)))
                {
                    p4x = line2.StartPoint.X;
                    p4y = line2.StartPoint.Y;
                    p3x = line2.EndPoint.X;
                    p3y = line2.EndPoint.Y;
                }
                #endregion
                double p5x = p1x + (p3x - p1x) / 2;
                double p5y = p1y + (p3y - p1y) / 2;
                double p6x = p2x + (p4x - p2x) / 2;
                double p6y = p2y + (p4y - p2y) / 2;
                p5 = Geometry.CreatePoint(p5x, p5y);
                p6 = Geometry.CreatePoint(p6x, p6y);
            }
            else
            {
                Point2d point = GetIntersectPoint(line1, line2);
                #region 各始点終点の座標を取得
                Point2d p1 = Geometry.CreatePoint(line1.StartPoint.X, line1.StartPoint.Y);
                Point2d p2 = Geometry.CreatePoint(line1.EndPoint.X, line1.EndPoint.Y);
                Point2d p3 = Geometry.CreatePoint(line2.StartPoint.X, line2.StartPoint.Y);
                Point2d p4 = Geometry.CreatePoint(line2.EndPoint.X, line2.EndPoint.Y);
                #endregion
                #region 線分パラメータの角度を計算
                // GetAngle gives undirected angles in [0, π], so the plain average is one of the
                // two bisectors.
                double angle1 = GetAngle(p1, p2);
                double angle2 = GetAngle(p3, p4);
                double centerAngle = (angle2 - angle1) / 2 + angle1;
                // Perpendicular lines (within 1e-7) have two equally valid bisectors. The choice
                // comes from the user's pick points, projected onto each line, and their
                // directions seen from the intersection.
                if (Math.Abs(Math.Abs(angle2 - angle1) - Math.PI / 2) < 1.0e-7)
                {
                    #region カーソルを取得
                    Point2d uP1 = Geometry.CreatePoint(pickPoint1.X, pickPoint1.Y);
                    Point2d uP2 = Geometry.CreatePoint(pickPoint2.X, pickPoint2.Y);
                    uP1 = GetNearestPoint(p1, p2, uP1);
                    uP2 = GetNearestPoint(p3, p4, uP2);

                    double uAngle1 = GetDirAngle(point, uP1);
                    double uAngle2 = GetDirAngle(point, uP2);

                    centerAngle = (uAngle2 - uAngle1) / 2 + uAngle1;
                    #endregion
                }
                else if (Math.Abs(angle2 - angle1) > Math.PI / 2)
                {
                    angle1 = GetReverseAngle(angle1);
                    centerAngle = (angle2 - angle1) / 2 + angle1;
                }
                #endregion
                p5 = point;
                // The second point is one unit from the intersection along centerAngle.
                p6 = Geometry.CreatePoint(point.X + Math.Cos(centerAngle), point.Y + Math.Sin(centerAngle));
            }
            LineShape newLine = drawing.Shapes.AddLine(p5, p6);
            return newLine;
        }

        //2点から線分の角度を計算する。
        private double GetAngle(Point2d point1, Point2d point2)
        {
            double vX = point2.X - point1.X;
            double vY = point2.Y - point1.Y;
            double angle = Math.Atan2(vY, vX);
            // Folds the direction into [0, π] so a line's angle does not depend on its point
            // order. Example: (0,0)→(−1,−1) gives −3π/4 + π = π/4.
            if (angle < 0) angle += Math.PI;
            return angle;
        }

        //2点から線分の正逆方向角度を計算する。
        private double GetDirAngle(Point2d point1, Point2d point2)
        {
            double vX = point2.X - point1.X;
            double vY = point2.Y - point1.Y;
            // The result is the full direction from point1 to point2 as Atan2 returns it, in (−π,
            // π]. For every sign combination, Atan2 already lies in the range the matching branch
            // tests. Example: (0,0)→(−1,−1) gives −3π/4.
            double angle = Math.Atan2(vY, vX);
            if (vX >= 0)
            {
                if (vY >= 0)
                {
                    if (angle > Math.PI / 2) angle -= Math.PI;
                    else if (angle < 0) angle += Math.PI;
                }
                else
                {
                    if (angle > Math.PI / 2) angle -= Math.PI;
                }
            }
            else
            {
                if (vY >= 0)
                {
                    if (angle <= Math.PI / 2) angle += Math.PI;
                }
                else
                {
                    if (angle > 0) angle -= Math.PI;
                }
            }
            return angle;
        }

        //線分オブジェクトAと線分オブジェクトBが平行するか判断する
        private bool IsParallelLine(LineShape line1, LineShape line2)
        {
            double line1width = line1.EndPoint.X - line1.StartPoint.X;
            double line1height = line1.EndPoint.Y - line1.StartPoint.Y;
            double line2width = line2.EndPoint.X - line2.StartPoint.X;
            double line2height = line2.EndPoint.Y - line2.StartPoint.Y;
            // Compares the two sides of the cross product exactly, with no tolerance. A
            // zero-length line gives 0 == 0 and counts as parallel to anything.
            if (line1width * line2height == line2width * line1height) return true;
            else return false;
        }

        //線分オブジェクトAと線分オブジェクトBの交点
        private Point2d GetIntersectPoint(LineShape line1, LineShape line2)
        {
            #region 各線分オブジェクトの座標を取得
            double p1x = line1.StartPoint.X;
            double p1y = line1.StartPoint.Y;
            double p2x = line1.EndPoint.X;
            double p2y = line1.EndPoint.Y;
            double p3x = line2.StartPoint.X;
            double p3y = line2.StartPoint.Y;
            double p4x = line2.EndPoint.X;
            double p4y = line2.EndPoint.Y;
            #endregion

            //以下交点座標計算に使用
            double k1;
            double k2;
            double k3;
            double k4;
            Point2d point = Geometry.CreatePoint(0, 0);
            #region 交点計算
            // Uses slope-intercept form. A vertical line1 takes x from line1 and y from line2's
            // equation. A vertical line2 does the reverse. Two vertical lines never reach here,
            // because IsParallelLine catches them first.
            if (p1x == p2x)
            {
                point.X = p1x;
                k4 = (p4y - p3y) / (p4x - p3x);
                k3 = p4y - k4 * p4x;
                point.Y = p1x * k4 + k3;
                return point;
            }
            k1 = (p2y - p1y) / (p2x - p1x);
            k2 = p2y - k1 * p2x;
            if (p3x == p4x)
            {
                point.X = p3x;
                point.Y = p3x * k1 + k2;
                return point;
            }
            k4 = (p4y - p3y) / (p4x - p3x);
            k3 = p4y - k4 * p4x;
            // Solves k1·x+k2 = k4·x+k3. Example: (0,0)-(2,2) gives k1=1, k2=0, and (0,4)-(4,0)
            // gives k4=−1, k3=4. So x = 4/2 = 2 and y = 2.
            point.X = (k3 - k2) / (k1 - k4);
            point.Y = k1 * point.X + k2;
            #endregion
            return point;
        }

        //方向を反転した角度を計算
        private double GetReverseAngle(double angle)
        {
            // Moves the angle by π toward zero, so the result stays in [−π, π).
            if (angle >= 0) angle -= Math.PI;
            else angle += Math.PI;
            return angle;
        }

        #region 自動生成コード
        public event EventHandler Startup;
        public event EventHandler Shutdown;

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerNonUserCode]
        private void OnStartup()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerNonUserCode]
        protected override void FinishInitialization()
        {
            // InternalStartup must run before Startup is raised, or AppAddIn_Startup would not be
            // attached when the event fires.
            base.FinishInitialization();
            OnStartup();
            this.InternalStartup();
            if (Startup != null)
            {
                Startup(this, EventArgs.Empty);
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerNonUserCode]
        protected override void OnShutdown()
        {
            // Raises Shutdown before the base shutdown, so the command and macro are removed
            // first.
            if (Shutdown != null)
            {
                Shutdown(this, EventArgs.Empty);
            }
            base.OnShutdown();
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerNonUserCode]
        protected override string PrimaryCookie
        {
            get
            {
                // Returns the same name given in the AddIn attribute.
                return "AppAddIn";
            }
        }
        #endregion

        #region member variables
        /// <summary>
        /// コマンド名。
        /// </summary>
        private string CenterLineCommandName = "RootPro.AddIn.CenterLineCommand";

        #endregion
    }
}
