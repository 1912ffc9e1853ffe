// Stand-in for RootPro CAD, the host program that loads this add-in: a plain replacement written from what AppEntry.cs calls, not RootPro's API.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RootPro.RootProCAD.Command;
using RootPro.RootProCAD.Geometry;

namespace RootPro.RootProCAD
{
    //ホスト（RootPro CAD本体）の役：アドインを読み込み、終了させる
    public sealed class Host
    {
        public CommandManager CommandManager { get; } = new CommandManager();
        public Document ActiveDocument { get; } = new Document();
        public Geometry.Geometry Geometry { get; } = new Geometry.Geometry();

        public void Load(ApplicationEntryPoint addIn)
        {
            addIn.CommandManager = CommandManager;
            addIn.ActiveDocument = ActiveDocument;
            addIn.Geometry = Geometry;
            addIn.FinishInitialization();
        }

        public void Unload(ApplicationEntryPoint addIn)
        {
            addIn.OnShutdown();
        }
    }

    public abstract class ApplicationEntryPoint
    {
        public CommandManager CommandManager { get; internal set; }
        public Document ActiveDocument { get; internal set; }
        public Geometry.Geometry Geometry { get; internal set; }

        protected internal virtual void FinishInitialization()
        {
        }

        protected internal virtual void OnShutdown()
        {
        }

        protected abstract string PrimaryCookie { get; }
    }

    public class Document
    {
        public Document()
        {
            UndoManager = new UndoManager(CurrentDrawing.Shapes);
        }

        public Drawing CurrentDrawing { get; } = new Drawing();
        public UndoManager UndoManager { get; }
    }

    public class Drawing
    {
        public ShapeCollection Shapes { get; } = new ShapeCollection();
    }

    //図形を追加した順に保持する
    public class ShapeCollection : Collection<Shape>
    {
        public LineShape AddLine(Point2d startPoint, Point2d endPoint)
        {
            LineShape line = new LineShape { StartPoint = startPoint, EndPoint = endPoint };
            Add(line);
            return line;
        }

        public CircleShape AddCircle(Point2d center, double radius)
        {
            CircleShape circle = new CircleShape { Center = center, Radius = radius };
            Add(circle);
            return circle;
        }
    }

    //BeginUndoUnitからEndUndoUnitまでに追加された図形を1つの単位として元に戻す
    public class UndoManager
    {
        private readonly ShapeCollection shapes;
        private readonly Stack<int[]> units = new Stack<int[]>();
        private int unitStart;

        internal UndoManager(ShapeCollection shapes)
        {
            this.shapes = shapes;
        }

        public void BeginUndoUnit()
        {
            unitStart = shapes.Count;
        }

        public void EndUndoUnit()
        {
            units.Push(new[] { unitStart, shapes.Count });
        }

        //ユーザーの「元に戻す」（ホストの役）
        public void Undo()
        {
            int[] unit = units.Pop();
            for (int i = unit[1] - 1; i >= unit[0]; i--) shapes.RemoveAt(i);
        }
    }

    public abstract class Shape
    {
    }

    public class LineShape : Shape
    {
        public Point2d StartPoint { get; set; }
        public Point2d EndPoint { get; set; }
    }

    public class CircleShape : Shape
    {
        public Point2d Center { get; set; }
        public double Radius { get; set; }
    }
}

namespace RootPro.RootProCAD.Geometry
{
    public class Point2d
    {
        internal Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    public class Geometry
    {
        public Point2d CreatePoint(double x, double y)
        {
            return new Point2d(x, y);
        }
    }
}

namespace RootPro.RootProCAD.Command
{
    public delegate void MacroCommandCallback();
    public delegate void CommandBeginEventHandler(object sender, CommandBeginEventArgs e);
    public delegate void CommandParameterChangedEventHandler(object sender, CommandParameterChangedEventArgs e);

    public class CommandBeginEventArgs : EventArgs
    {
    }

    public class CommandParameterChangedEventArgs : EventArgs
    {
        public CommandState CommandState { get; set; }
    }

    public enum CommandState { Running, Finished }
    public enum ParameterItemType { Shape, Point }
    public enum ShapeTypeFilters { LineBase }

    public class CommandManager
    {
        private readonly Dictionary<string, MacroCommandCallback> macroCommands = new Dictionary<string, MacroCommandCallback>();
        private readonly Dictionary<string, Command> commands = new Dictionary<string, Command>();

        //実行中のコマンド（なければnull）
        public Command RunningCommand { get; internal set; }

        public void AddMacroCommand(string name, MacroCommandCallback callback)
        {
            macroCommands.Add(name, callback);
        }

        public void RemoveMacroCommand(MacroCommandCallback callback)
        {
            macroCommands.Remove(macroCommands.First(macro => macro.Value.Equals(callback)).Key);
        }

        public Command AddCommand(string name)
        {
            Command command = new Command(this);
            commands.Add(name, command);
            return command;
        }

        public void RemoveCommand(string name)
        {
            commands.Remove(name);
        }

        public void ExecuteCommand(string name)
        {
            RunningCommand = commands[name];
            RunningCommand.Start();
        }

        //ユーザーがマクロコマンドを名前で実行する（ホストの役）
        public void RunMacroCommand(string name)
        {
            macroCommands[name]();
        }
    }

    public class Command
    {
        private readonly CommandManager manager;

        internal Command(CommandManager manager)
        {
            this.manager = manager;
        }

        public string Name { get; set; }
        public CommandParameterGroupCollection ParameterGroups { get; } = new CommandParameterGroupCollection();

        public event CommandBeginEventHandler Begin;
        public event EventHandler End;
        public event CommandParameterChangedEventHandler ParameterChanged;

        public ParameterItem GetParameterItemByID(int id)
        {
            return ParameterGroups.Select(group => group.CurrentItem).First(item => item.ID == id);
        }

        //全ての入力を空にしてコマンドを開始する
        internal void Start()
        {
            foreach (CommandParameterGroup group in ParameterGroups) group.CurrentItem.IsEmpty = true;
            Begin?.Invoke(this, new CommandBeginEventArgs());
        }

        //ユーザーが図形を指定した位置で選ぶ（ホストの役）
        public void InputShape(int id, Shape shape, Point2d pickPoint)
        {
            ShapeParameterItem item = (ShapeParameterItem)GetParameterItemByID(id);
            item.Shape = new PickedShape(shape);
            item.PickPoint = pickPoint;
            Changed(item);
        }

        //ユーザーが点を指定する（ホストの役）
        public void InputPoint(int id, Point2d point)
        {
            PointParameterItem item = (PointParameterItem)GetParameterItemByID(id);
            item.Point = point;
            Changed(item);
        }

        private void Changed(ParameterItem item)
        {
            item.IsEmpty = false;
            CommandParameterChangedEventArgs e = new CommandParameterChangedEventArgs();
            ParameterChanged?.Invoke(this, e);
            if (e.CommandState != CommandState.Finished) return;
            manager.RunningCommand = null;
            End?.Invoke(this, EventArgs.Empty);
        }
    }

    public class CommandParameterGroupCollection : Collection<CommandParameterGroup>
    {
        public CommandParameterGroup Add(ParameterItemType type, int id, string name)
        {
            ParameterItem item = type == ParameterItemType.Shape ? (ParameterItem)new ShapeParameterItem() : new PointParameterItem();
            item.ID = id;
            CommandParameterGroup group = new CommandParameterGroup { Name = name, CurrentItem = item };
            Add(group);
            return group;
        }
    }

    public class CommandParameterGroup
    {
        public string Name { get; internal set; }
        public ParameterItem CurrentItem { get; internal set; }
    }

    public abstract class ParameterItem
    {
        public int ID { get; internal set; }
        public string Description { get; set; }
        public bool IsEmpty { get; internal set; } = true;
    }

    public class ShapeParameterItem : ParameterItem
    {
        public ShapeTypeFilters ShapeTypeFilter { get; set; }
        public Point2d PickPoint { get; internal set; }
        public PickedShape Shape { get; internal set; }
    }

    public class PointParameterItem : ParameterItem
    {
        public Point2d Point { get; internal set; }
    }

    //選ばれた図形
    public class PickedShape
    {
        internal PickedShape(Shape shape)
        {
            Shape = shape;
        }

        public Shape Shape { get; }
    }
}
