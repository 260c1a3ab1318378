/*
 * Draws a program flow graph from a MainViewModel's Nodes and Edges onto the Surface canvas, and
 * turns mouse and keyboard input into edits of that model. Any change to the model's node or edge
 * collections, to a watched view-model property or to any node property calls Redraw. Redraw
 * clears Surface and rebuilds everything: edges first, then nodes, then the connection preview and
 * the marquee, so nodes sit above lines. A left press on a node, port, line, bend handle or empty
 * surface sets private drag, connect or marquee fields and captures the mouse on Surface. The
 * surface move handler then updates the model or the preview, and the surface up handler commits a
 * connection or a marquee selection and resets all of those fields. The multi-selection lives here
 * in _selectedNodeIds, keyed by node Id and separate from ViewModel.SelectedNode; middle-button
 * panning and Ctrl+wheel zoom drive PanTransform and ZoomTransform.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Windows; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Media; using System.Windows.Shapes; using SmartCodeDesigner.Models; using SmartCodeDesigner.ViewModels;
namespace SmartCodeDesigner.Controls;
public partial class GraphCanvas : UserControl
{
    /// <summary>
    /// Sizes are in surface units, before zoom. NodeWidth and NodeHeight return the normal size for
    /// every node, so diamonds share the 180×70 box. GridSize is both the snap step and the drawn
    /// grid tile. EdgeHitWidth is the stroke of the invisible click path and also the radius for
    /// grabbing an existing bend point.
    /// </summary>
    private const double NormalWidth = 180, NormalHeight = 70, DecisionWidth = 180, DecisionHeight = 70, PortSize = 14, EdgeHitWidth = 16, GridSize = 20;
    /// <summary>
    /// Setting the property runs ViewModelChanged, which moves every event subscription from the
    /// old model to the new one.
    /// </summary>
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(MainViewModel), typeof(GraphCanvas), new PropertyMetadata(null, ViewModelChanged));
    public MainViewModel ViewModel { get => (MainViewModel)GetValue(ViewModelProperty); set => SetValue(ViewModelProperty, value); }
    /// <summary>
    /// _dragNode and _mouseStart (in Surface coordinates) are set when a node move starts.
    /// _connectFrom is non-null only while a connection is being dragged out of the port on
    /// _connectFromSide.
    /// </summary>
    private ProgramNode? _dragNode; private Point _mouseStart; private ProgramNode? _connectFrom; private ConnectorSide _connectFromSide;
    /// <summary>
    /// Redraw clears Surface, so _preview and _marquee are kept in fields and added back after each
    /// rebuild for as long as they are non-null.
    /// </summary>
    private Path? _preview; private bool _marqueeActive; private Point _marqueeStart; private Rectangle? _marquee; private bool _snapToGrid = true;
    /// <summary>
    /// _dragStarts holds each selected node's position at press time. Moves then apply the total
    /// mouse offset from these starting points rather than adding up small steps.
    /// </summary>
    private double _zoom = 1; private readonly HashSet<Guid> _selectedNodeIds = new(); private readonly Dictionary<Guid,Point> _dragStarts = new();
    /// <summary>
    /// _nextConnectionKind is the line type for the next connection drag, set from the port menu or
    /// at port press and reset to null on mouse up. _fitQueued keeps at most one deferred fit
    /// pending.
    /// </summary>
    private ProgramEdge? _dragEdge; private EdgeWaypoint? _dragWaypoint; private EdgeKind? _nextConnectionKind; private bool _fitQueued;
    /// <summary>
    /// The preview handlers run before child elements see the input, so middle-button panning works
    /// over nodes and lines too. Losing capture, for example to another window, ends a pan that
    /// would otherwise stay active. Resizing recentres a fresh two-node program.
    /// </summary>
    public GraphCanvas(){ InitializeComponent(); Loaded += (_,_)=>{Redraw(); QueueFitGraph();}; SizeChanged += (_,_)=>{UpdateSurfaceExtent(); if(ViewModel?.Nodes.Count==2) CenterNewProgram();}; PreviewKeyDown += OnKeyDown; Focusable=true; PreviewMouseDown += OnPreviewMouseDown; PreviewMouseMove += OnPreviewPanMove; PreviewMouseUp += OnPreviewMouseUp; LostMouseCapture += (_,_)=>StopPanning(); }
    /// <summary>
    /// The pan start values let each move set the transform as an absolute offset from where the
    /// pan began.
    /// </summary>
    private bool _isPanning; private Point _panStart; private double _panStartX; private double _panStartY;
    /// <summary>
    /// Only the middle button pans. Capturing keeps move events arriving outside the control, and
    /// Handled keeps the press from reaching nodes or the surface.
    /// </summary>
    private void OnPreviewMouseDown(object sender,MouseButtonEventArgs e){ if(e.ChangedButton!=MouseButton.Middle) return; _isPanning=true; _panStart=e.GetPosition(this); _panStartX=PanTransform.X; _panStartY=PanTransform.Y; Cursor=Cursors.ScrollAll; CaptureMouse(); e.Handled=true; }
    /// <summary>
    /// Example: a pan starts at mouse (100,100) with PanTransform.X -40; at mouse (130,90) X
    /// becomes -10 and Y becomes its start value minus 10. A move with the middle button already
    /// released is ignored.
    /// </summary>
    private void OnPreviewPanMove(object sender,MouseEventArgs e){ if(!_isPanning||e.MiddleButton!=MouseButtonState.Pressed) return; var pos=e.GetPosition(this); var delta=pos-_panStart; PanTransform.X=_panStartX+delta.X; PanTransform.Y=_panStartY+delta.Y; e.Handled=true; }
    private void OnPreviewMouseUp(object sender,MouseButtonEventArgs e){ if(!_isPanning||e.ChangedButton!=MouseButton.Middle) return; StopPanning(); e.Handled=true; }
    /// <summary>
    /// Safe to call repeatedly; only the first call after a pan starts resets the cursor and
    /// releases capture.
    /// </summary>
    private void StopPanning(){ if(!_isPanning) return; _isPanning=false; Cursor=Cursors.Arrow; if(IsMouseCaptured) ReleaseMouseCapture(); }
    private static void ViewModelChanged(DependencyObject d,DependencyPropertyChangedEventArgs e)=>((GraphCanvas)d).Hook(e.OldValue as MainViewModel,e.NewValue as MainViewModel);
    /// <summary>
    /// Unhooking the old model stops it from redrawing this control. Each node already present gets
    /// its own handler, because the collection events only report nodes added later. Stored ids
    /// belong to the old graph, so the selection is emptied.
    /// </summary>
    private void Hook(MainViewModel? oldVm,MainViewModel? newVm){ if(oldVm!=null){oldVm.Nodes.CollectionChanged-=Changed;oldVm.Edges.CollectionChanged-=Changed;oldVm.PropertyChanged-=VmPropertyChanged;foreach(var n in oldVm.Nodes)n.PropertyChanged-=NodeChanged;} if(newVm!=null){newVm.Nodes.CollectionChanged+=Changed;newVm.Edges.CollectionChanged+=Changed;newVm.PropertyChanged+=VmPropertyChanged;foreach(var n in newVm.Nodes)n.PropertyChanged+=NodeChanged;} _selectedNodeIds.Clear();Redraw();}
    /// <summary>
    /// Removed nodes lose the handler and leave the selection. A Reset carries no OldItems, so it
    /// empties the selection, and a cleared node drops the handler when it next changes. A Reset
    /// also queues a fit so a newly loaded graph comes into view.
    /// </summary>
    private void Changed(object? s,System.Collections.Specialized.NotifyCollectionChangedEventArgs e){if(s==ViewModel?.Nodes){if(e.OldItems!=null)foreach(ProgramNode n in e.OldItems){n.PropertyChanged-=NodeChanged;_selectedNodeIds.Remove(n.Id);} if(e.NewItems!=null)foreach(ProgramNode n in e.NewItems)n.PropertyChanged+=NodeChanged;} if(e.Action==System.Collections.Specialized.NotifyCollectionChangedAction.Reset){if(s==ViewModel?.Nodes)_selectedNodeIds.Clear();QueueFitGraph();}Redraw();}
    /// <summary>
    /// Only these four view-model properties change what is drawn; every other property change is
    /// ignored.
    /// </summary>
    private void VmPropertyChanged(object? s,System.ComponentModel.PropertyChangedEventArgs e){if(e.PropertyName is nameof(MainViewModel.SelectedNode) or nameof(MainViewModel.SelectedEdge) or nameof(MainViewModel.FlowDirection) or nameof(MainViewModel.ActiveSimulationNode)) Redraw();}
    /// <summary>
    /// Every property change of a node still in the graph redraws the whole canvas.
    /// </summary>
    private void NodeChanged(object? s,System.ComponentModel.PropertyChangedEventArgs e){if(s is ProgramNode n&&ViewModel?.Nodes.Contains(n)!=true){n.PropertyChanged-=NodeChanged;return;}Redraw();}
    /// <summary>
    /// Function 16 and 18 nodes are drawn as diamonds; size does not depend on the node.
    /// </summary>
    private static bool IsDecision(ProgramNode node)=>node.Function is 16 or 18; private static double NodeWidth(ProgramNode node)=>NormalWidth; private static double NodeHeight(ProgramNode node)=>NormalHeight;
    /// <summary>
    /// Returns early until Surface exists and a model is set. Nodes are added in LineNumber order,
    /// so a node with a higher number overlaps one with a lower number.
    /// </summary>
    private void Redraw(){ if(Surface==null||ViewModel==null)return; UpdateSurfaceExtent(); UpdateGridBackground(); Surface.Children.Clear(); foreach(var e in ViewModel.Edges)DrawEdge(e); foreach(var n in ViewModel.Nodes.OrderBy(n=>n.LineNumber))DrawNode(n); if(_preview!=null)Surface.Children.Add(_preview); if(_marquee!=null)Surface.Children.Add(_marquee);}
    /// <summary>
    /// Turning snapping off also hides the grid, so the drawn grid always matches the snapping
    /// state.
    /// </summary>
    private void SnapGridChanged(object sender,RoutedEventArgs e){_snapToGrid=SnapGridCheckBox.IsChecked==true;UpdateGridBackground();}
    private void UpdateGridBackground(){
        if(Surface==null)return;
        if(!_snapToGrid)
        {
            Surface.Background=Brushes.Transparent;
            return;
        }
        // Alpha 38 of 255 gives a faint line. Frozen pens and brushes cannot be changed and may be
        // shared across threads.
        var pen=new Pen(new SolidColorBrush(Color.FromArgb(38,86,98,116)),1); pen.Freeze();
        var geometry=new GeometryGroup();
        // Each tile draws only its right and bottom edge. Repeated, these form a full grid with
        // lines on every multiple of GridSize, the same positions SnapValue rounds to.
        geometry.Children.Add(new LineGeometry(new Point(GridSize,0),new Point(GridSize,GridSize)));
        geometry.Children.Add(new LineGeometry(new Point(0,GridSize),new Point(GridSize,GridSize)));
        var drawing=new GeometryDrawing{Pen=pen,Geometry=geometry};
        // Absolute Viewport and Viewbox of one grid cell make the tile repeat every 20 surface
        // units, whatever the size of Surface.
        var brush=new DrawingBrush(drawing){TileMode=TileMode.Tile,Viewport=new Rect(0,0,GridSize,GridSize),ViewportUnits=BrushMappingMode.Absolute,Viewbox=new Rect(0,0,GridSize,GridSize),ViewboxUnits=BrushMappingMode.Absolute,Stretch=Stretch.None};
        brush.Freeze();
        Surface.Background=brush;
    }
    /// <summary>
    /// Math.Round rounds halves to the even integer. Examples: 47 → 2.35 → 40; 50 → 2.5 → 2 → 40;
    /// 70 → 3.5 → 4 → 80.
    /// </summary>
    private static double SnapValue(double value)=>Math.Round(value/GridSize)*GridSize;
    private Point SnapPoint(Point point)
    {
        // Holding Alt suspends snapping for this move or drop without changing the checkbox.
        bool snapping=_snapToGrid && (Keyboard.Modifiers & ModifierKeys.Alt)==0;
        if(!snapping)return point;
        return new Point(SnapValue(point.X),SnapValue(point.Y));
    }
    private void UpdateSurfaceExtent()
    {
        // The view size is divided by zoom to get surface units. At zoom 0.5 an 800-pixel view
        // covers 1600 units. The Max calls keep both the size and the divisor above zero.
        double viewportWidth=Math.Max(1,Viewport?.ActualWidth??ActualWidth)/Math.Max(0.01,_zoom);
        double viewportHeight=Math.Max(1,Viewport?.ActualHeight??ActualHeight)/Math.Max(0.01,_zoom);
        // With no nodes, Surface just fills the view.
        if(ViewModel==null||ViewModel.Nodes.Count==0){ Surface.Width=viewportWidth; Surface.Height=viewportHeight; return; }
        double maxX=ViewModel.Nodes.Max(n=>n.X+NodeWidth(n));
        double maxY=ViewModel.Nodes.Max(n=>n.Y+NodeHeight(n));
        // Enumerable.Max throws on an empty sequence, so bend points are only measured when some
        // exist.
        if(ViewModel.Edges.SelectMany(e=>e.Waypoints).Any())
        {
            maxX=Math.Max(maxX,ViewModel.Edges.SelectMany(e=>e.Waypoints).Max(w=>w.X));
            maxY=Math.Max(maxY,ViewModel.Edges.SelectMany(e=>e.Waypoints).Max(w=>w.Y));
        }
        // Surface always fills the view and reaches 120 units past the farthest node or bend
        // point, so scrolling can bring it fully into view.
        Surface.Width=Math.Max(viewportWidth,maxX+120);
        Surface.Height=Math.Max(viewportHeight,maxY+120);
    }

    private void CenterNewProgram()
    {
        // Applies only to a graph of exactly two nodes, one with Function 0 and one with Function
        // 1. Because resizing calls this too, such a pair is moved back into place on every size
        // change.
        if(ViewModel==null || Viewport.ActualWidth<=0 || ViewModel.Nodes.Count!=2 ||
           !ViewModel.Nodes.Any(n=>n.Function==0) || !ViewModel.Nodes.Any(n=>n.Function==1)) return;
        double zoomedWidth=Viewport.ActualWidth/Math.Max(0.01,_zoom);
        // Example: a 1000-pixel view at zoom 1 gives (1000-180)/2 = 410, which snaps to 400 (20.5
        // rounds to 20). The Max keeps the column at least one grid step from the left edge.
        double x=Math.Max(GridSize,SnapValue((zoomedWidth-NodeWidth(ViewModel.Nodes.First(n=>n.Function==0)))/2));
        var start=ViewModel.Nodes.First(n=>n.Function==0);
        var end=ViewModel.Nodes.First(n=>n.Function==1);
        // Both nodes share one column, with the second node 180 units lower.
        start.X=x; start.Y=80; end.X=x; end.Y=260;
        UpdateSurfaceExtent();
    }
    private void QueueFitGraph()
    {
        if(_fitQueued)return;
        _fitQueued=true;
        // The dispatcher runs the fit after the current handler returns. Any further requests made
        // before it runs are dropped by the flag, which is cleared inside the queued action so
        // later requests can queue again.
        Dispatcher.BeginInvoke(new Action(()=>{_fitQueued=false;if(ViewModel?.Nodes.Count==2)CenterNewProgram();FitGraphToView();}),System.Windows.Threading.DispatcherPriority.Render);
    }
    private static Point PortPoint(ProgramNode n,ConnectorSide side)
    {
        double width=NodeWidth(n), height=NodeHeight(n);
        // Ports sit at the middle of each side. Example: a node at (100,40) has Left (100,75), Top
        // (190,40), Right (280,75) and Bottom (190,110). Auto and any other value fall back to
        // Right.
        return side switch{ConnectorSide.Left=>new Point(n.X,n.Y+height/2),ConnectorSide.Top=>new Point(n.X+width/2,n.Y),ConnectorSide.Right=>new Point(n.X+width,n.Y+height/2),ConnectorSide.Bottom=>new Point(n.X+width/2,n.Y+height),_=>new Point(n.X+width,n.Y+height/2)};
    }
    private static (ConnectorSide fromSide,ConnectorSide toSide) AutoSides(ProgramNode from,ProgramNode to)
    {
        // Compares the offset between the two node centres; the larger axis decides, and a tie
        // goes horizontal. Example: centres (190,75) and (190,255) give dx 0 and dy 180, so the
        // line leaves Bottom and enters Top.
        double dx=(to.X+NodeWidth(to)/2)-(from.X+NodeWidth(from)/2), dy=(to.Y+NodeHeight(to)/2)-(from.Y+NodeHeight(from)/2);
        if(Math.Abs(dx)>=Math.Abs(dy)) return dx>=0?(ConnectorSide.Right,ConnectorSide.Left):(ConnectorSide.Left,ConnectorSide.Right);
        return dy>=0?(ConnectorSide.Bottom,ConnectorSide.Top):(ConnectorSide.Top,ConnectorSide.Bottom);
    }
    private void DrawEdge(ProgramEdge edge)
    {
        // Lines whose end nodes cannot be found are not drawn.
        var a=ViewModel!.Find(edge.FromId); var b=ViewModel.Find(edge.ToId); if(a==null||b==null)return;
        // Next lines leaving a Function 1 node are never shown.
        if(edge.Kind==EdgeKind.Next && a.Function==1) return;
        var (autoFrom,autoTo)=AutoSides(a,b);
        var fromSide=edge.FromSide==ConnectorSide.Auto?autoFrom:edge.FromSide;
        var toSide=edge.ToSide==ConnectorSide.Auto?autoTo:edge.ToSide;
        var p0=PortPoint(a,fromSide); var p1=PortPoint(b,toSide);
        var points=BuildEdgePoints(edge,p0,p1,fromSide,toSide);
        var geometry=CreateSplineGeometry(points);
        var brush=BrushFor(edge.Kind);
        // The visible path ignores the mouse. Clicks land on the wider transparent path added
        // after it, which shares the same geometry. A selected line is drawn thicker.
        var path=new Path{Data=geometry,Stroke=brush,StrokeThickness=ViewModel.SelectedEdge==edge?3.2:1.8,SnapsToDevicePixels=true,IsHitTestVisible=false};
        if(edge.Kind!=EdgeKind.Next)path.StrokeDashArray=new DoubleCollection{6,3};
        Surface!.Children.Add(path);
        // A Transparent stroke, unlike a null one, still receives mouse input, so this 16-unit
        // band makes the thin line easy to grab.
        var hit=new Path{Data=geometry,Stroke=Brushes.Transparent,StrokeThickness=EdgeHitWidth,Cursor=Cursors.SizeAll,ToolTip="Drag the line to add or move a bend point. Right-click anywhere on the line to remove all manual bend points."};
        hit.MouseLeftButtonDown+=(_,e)=>BeginEdgeDrag(edge,points,e);
        hit.MouseRightButtonDown+=(_,e)=>{ShowEdgeContextMenu(edge,hit);e.Handled=true;};
        Surface.Children.Add(hit);
        // The point before the end port is the end lead, so the arrow always points along the
        // target port's own direction.
        var outgoing=points.Count>1?points[^2]:p0; DrawArrowHead(p1,outgoing,brush);
        // An explicit label wins; otherwise only Jump and Return lines get a default text.
        var label=string.IsNullOrWhiteSpace(edge.Label)?(edge.Kind==EdgeKind.Jump?"jump":edge.Kind==EdgeKind.Return?"return":""):edge.Label;
        if(label.Length>0){
            var tb=new TextBlock{Text=label,Background=Brushes.White,Padding=new Thickness(3),Foreground=brush,FontSize=10,IsHitTestVisible=false};
            // Jump and return labels sit 24 units along the route, near their source; others sit
            // at the middle of the route. The offsets place the box right of and above that point.
            var location=edge.Kind is EdgeKind.Jump or EdgeKind.Return ? PointAtDistance(points,24) : PointAtHalfLength(points);
            Canvas.SetLeft(tb,location.X+4);
            Canvas.SetTop(tb,location.Y-13);
            Surface.Children.Add(tb);
        }
        // Bend handles are drawn only for the selected line, after it, so they stay clickable
        // above its hit path.
        if(ViewModel.SelectedEdge==edge) DrawWaypointHandles(edge);
    }

    private const double ConnectorLeadLength=12;
    /// <summary>
    /// Example: a Right port at (280,75) has its lead at (292,75). Every route leaves and enters a
    /// node straight along the port direction for 12 units.
    /// </summary>
    private static Point LeadPoint(Point port,ConnectorSide side){ var direction=SideVector(side); return new Point(port.X+direction.X*ConnectorLeadLength,port.Y+direction.Y*ConnectorLeadLength);}
    /// <summary>
    /// The list always starts with port and lead and ends with lead and port. The middle comes from
    /// the manual bend points when there are any, else from an outside lane for Jump and Return
    /// lines, else from an orthogonal route. Manual points are joined straight, so such lines may
    /// run diagonally.
    /// </summary>
    private List<Point> BuildEdgePoints(ProgramEdge edge,Point p0,Point p1,ConnectorSide fromSide,ConnectorSide toSide)
    {
        var startLead=LeadPoint(p0,fromSide);
        var endLead=LeadPoint(p1,toSide);
        var points=new List<Point>{p0,startLead};
        if(edge.Waypoints.Count>0)
        {
            points.AddRange(edge.Waypoints.Select(w=>new Point(w.X,w.Y)));
            points.Add(endLead);
            points.Add(p1);
        }
        else if(edge.Kind is EdgeKind.Jump or EdgeKind.Return)
        {
            AddOutsideRoute(points,edge,startLead,endLead,fromSide,toSide);
            points.Add(endLead);
            points.Add(p1);
        }
        else
        {
            AddOrthogonalRoute(points,startLead,endLead,fromSide,toSide);
            points.Add(endLead);
            points.Add(p1);
        }
        // Consecutive near-equal points would give zero-length legs, which the spline builder
        // could not round.
        return RemoveDuplicatePoints(points);
    }
    private void AddOutsideRoute(List<Point> points,ProgramEdge edge,Point startLead,Point endLead,ConnectorSide fromSide,ConnectorSide toSide)
    {
        // Lane 0 lies 70 units beyond the outermost lead and each further lane 24 more, so lane 2
        // lies 118 units out.
        int lane=GetOutsideLaneIndex(edge,fromSide,toSide);
        double offset=70+lane*24;
        // Jump/return lines run outside the flow path: to the right if either end uses the right
        // connector, else to the left, else below, else above.
        bool horizontalRightEnd=fromSide==ConnectorSide.Right || toSide==ConnectorSide.Right;
        bool horizontalLeftEnd=!horizontalRightEnd && (fromSide==ConnectorSide.Left || toSide==ConnectorSide.Left);
        bool underEnd=!horizontalRightEnd && !horizontalLeftEnd && (fromSide==ConnectorSide.Bottom||toSide==ConnectorSide.Bottom);
        if(horizontalRightEnd)
        {
            // Example: leads (292,75) and (292,255) in lane 0 give laneX 362, adding (362,75) and
            // (362,255). The line runs out, down and back in.
            double laneX=Math.Max(startLead.X,endLead.X)+offset;
            points.Add(new Point(laneX,startLead.Y));
            points.Add(new Point(laneX,endLead.Y));
        }
        else if(horizontalLeftEnd)
        {
            double laneX=Math.Min(startLead.X,endLead.X)-offset;
            points.Add(new Point(laneX,startLead.Y));
            points.Add(new Point(laneX,endLead.Y));
        }
        else if(underEnd)
        {
            double depth=Math.Max(startLead.Y,endLead.Y)+offset;
            points.Add(new Point(startLead.X,depth));
            points.Add(new Point(endLead.X,depth));
        }
        else
        {
            double height=Math.Min(startLead.Y,endLead.Y)-offset;
            points.Add(new Point(startLead.X,height));
            points.Add(new Point(endLead.X,height));
        }
    }
    /// <summary>
    /// Counts Jump and Return lines that come before this one in Edges and fall in the same side
    /// class, giving each a separate lane. Lanes therefore depend on list order and shift when an
    /// earlier line is removed. The class tests must match those in AddOutsideRoute.
    /// </summary>
    private int GetOutsideLaneIndex(ProgramEdge currentEdge,ConnectorSide fromSide,ConnectorSide toSide)
    {
        if(ViewModel==null)return 0;
        bool horizontalRightEnd=fromSide==ConnectorSide.Right||toSide==ConnectorSide.Right;
        bool horizontalLeftEnd=!horizontalRightEnd&&(fromSide==ConnectorSide.Left||toSide==ConnectorSide.Left);
        bool underEnd=!horizontalRightEnd&&!horizontalLeftEnd&&(fromSide==ConnectorSide.Bottom||toSide==ConnectorSide.Bottom);
        int lane=0;
        foreach(var earlier in ViewModel.Edges)
        {
            // Only earlier lines count; the current one and all after it are ignored.
            if(earlier.Id==currentEdge.Id)break;
            if(earlier.Kind is not EdgeKind.Jump and not EdgeKind.Return)continue;
            var a=ViewModel.Find(earlier.FromId); var b=ViewModel.Find(earlier.ToId);
            if(a==null||b==null)continue;
            var (autoFrom,autoTo)=AutoSides(a,b);
            var earlierFrom=earlier.FromSide==ConnectorSide.Auto?autoFrom:earlier.FromSide;
            var earlierTo=earlier.ToSide==ConnectorSide.Auto?autoTo:earlier.ToSide;
            bool earlierRight=earlierFrom==ConnectorSide.Right||earlierTo==ConnectorSide.Right;
            bool earlierLeft=!earlierRight&&(earlierFrom==ConnectorSide.Left||earlierTo==ConnectorSide.Left);
            bool earlierUnder=!earlierRight&&!earlierLeft&&(earlierFrom==ConnectorSide.Bottom||earlierTo==ConnectorSide.Bottom);
            // Lines match only when all three flags agree, which puts them in the same side class.
            if(horizontalRightEnd==earlierRight && horizontalLeftEnd==earlierLeft && underEnd==earlierUnder)lane++;
        }
        return lane;
    }
    private static void AddOrthogonalRoute(List<Point> points,Point start,Point end,ConnectorSide fromSide,ConnectorSide toSide)
    {
        bool horizontalStart=fromSide is ConnectorSide.Left or ConnectorSide.Right;
        bool horizontalEnd=toSide is ConnectorSide.Left or ConnectorSide.Right;
        // Two horizontal ends form a Z with the vertical leg halfway. Example: start (292,75) and
        // end (388,255) give mid 340, adding (340,75) and (340,255).
        if(horizontalStart && horizontalEnd)
        {
            double mid=(start.X+end.X)/2;
            points.Add(new Point(mid,start.Y));
            points.Add(new Point(mid,end.Y));
        }
        else if(!horizontalStart && !horizontalEnd)
        {
            double mid=(start.Y+end.Y)/2;
            points.Add(new Point(start.X,mid));
            points.Add(new Point(end.X,mid));
        }
        else if(horizontalStart && !horizontalEnd)
            points.Add(new Point(end.X,start.Y));
        else
            points.Add(new Point(start.X,end.Y));
    }
    private static List<Point> RemoveDuplicatePoints(IEnumerable<Point> points)
    {
        var result=new List<Point>();
        foreach(var point in points)
        {
            // Only neighbours are compared, so a point that returns to an earlier, non-adjacent
            // position is kept.
            if(result.Count==0 || Distance(result[^1],point)>0.1)result.Add(point);
        }
        return result;
    }
    private static List<Point> Orthogonalize(IReadOnlyList<Point> controls,ConnectorSide initialSide)
    {
        // Requires at least one control point. Where two neighbours differ in both X and Y, a
        // corner is inserted, moving first along initialSide's axis and then alternating. Example:
        // from (0,0) to (10,20) with a Right start, (10,0) is inserted.
        var result=new List<Point>{controls[0]};
        bool firstIsHorizontal=initialSide is ConnectorSide.Left or ConnectorSide.Right;
        for(int i=1;i<controls.Count;i++)
        {
            var previous=result[^1];
            var target=controls[i];
            if(Math.Abs(previous.X-target.X)>0.1 && Math.Abs(previous.Y-target.Y)>0.1)
            {
                var intermediate=firstIsHorizontal?new Point(target.X,previous.Y):new Point(previous.X,target.Y);
                if(Distance(previous,intermediate)>0.1)result.Add(intermediate);
                firstIsHorizontal=!firstIsHorizontal;
            }
            if(Distance(result[^1],target)>0.1)result.Add(target);
        }
        return result;
    }
    private static Geometry CreateSplineGeometry(IReadOnlyList<Point> points)
    {
        // One point or none draws nothing, and two points draw a straight line.
        if(points.Count<2)return Geometry.Empty;
        var figure=new PathFigure{StartPoint=points[0],IsClosed=false};
        if(points.Count==2)
        {
            figure.Segments.Add(new LineSegment(points[1],true));
            return new PathGeometry(new[]{figure});
        }
        figure.Segments.Add(new LineSegment(points[1],true));
        // Only points 2 to Count-3 are rounded. The leads at points[1] and points[^2] stay sharp,
        // so a line always meets its port straight.
        for(int i=2;i<points.Count-2;i++)
        {
            var before=points[i-1]; var corner=points[i]; var after=points[i+1];
            var v1=before-corner; var v2=after-corner; double l1=v1.Length,l2=v2.Length;
            // A corner with a zero-length leg has no direction to round, so it is joined with a
            // plain line.
            if(l1<0.1||l2<0.1){figure.Segments.Add(new LineSegment(corner,true));continue;}
            v1.Normalize();v2.Normalize();
            // The radius is at most 24 and at most half of each adjacent leg, so neighbouring
            // curves never overlap. Example: legs of 40 and 100 give radius 20.
            double radius=Math.Min(24,Math.Min(l1/2,l2/2));
            // v1 points back toward the previous point, so enter lies on the incoming leg and
            // leave on the outgoing leg. The curve uses the corner itself as its control point.
            var enter=corner+v1*radius;var leave=corner+v2*radius;
            figure.Segments.Add(new LineSegment(enter,true));
            figure.Segments.Add(new QuadraticBezierSegment(corner,leave,true));
        }
        // After the last rounded corner the path runs straight to the end lead and then to the
        // port.
        figure.Segments.Add(new LineSegment(points[^2],true));
        figure.Segments.Add(new LineSegment(points[^1],true));
        return new PathGeometry(new[]{figure});
    }
    private void BeginEdgeDrag(ProgramEdge edge,IReadOnlyList<Point> displayedPoints,MouseButtonEventArgs e)
    {
        Focus();
        // Selecting a line clears every node selection, both the model's and the local set.
        ViewModel!.SelectedEdge=edge;
        ViewModel.SelectedNode=null;
        _selectedNodeIds.Clear();
        var mouse=e.GetPosition(Surface);
        var existing=edge.Waypoints.OrderBy(w=>Distance(new Point(w.X,w.Y),mouse)).FirstOrDefault();
        // A press within 16 units of an existing bend point drags that point instead of adding a
        // new one.
        if(existing!=null && Distance(new Point(existing.X,existing.Y),mouse)<=EdgeHitWidth)
        {
            _dragWaypoint=existing;
        }
        else
        {
            // Insert a new point where the user grabbed the line, keeping edge.Waypoints in order.
            var nearest=FindNearestSegment(displayedPoints,mouse);
            // Displayed points start with the port and its lead, so segment i ends at waypoint
            // i-1. The clamp keeps the index inside 0..Waypoints.Count so Insert cannot throw.
            // With no manual points the index is always 0, whatever segment was grabbed.
            int insertAt=Math.Clamp(nearest.SegmentIndex-1,0,edge.Waypoints.Count);
            // The new point is the mouse position projected onto the line, so the bend starts
            // exactly where the line was grabbed.
            _dragWaypoint=new EdgeWaypoint(nearest.Point.X,nearest.Point.Y);
            edge.Waypoints.Insert(insertAt,_dragWaypoint);
        }
        // Capturing on Surface routes every following move and release to the surface handlers,
        // even when the mouse leaves the line.
        _dragEdge=edge;Surface.CaptureMouse();e.Handled=true;Redraw();
    }
    private void RemoveNearestWaypoint(ProgramEdge edge,MouseButtonEventArgs e)
    {
        var mouse=e.GetPosition(Surface);
        var nearest=edge.Waypoints.OrderBy(w=>Distance(new Point(w.X,w.Y),mouse)).FirstOrDefault();
        // Only a bend point within 18 units is removed. The press is marked handled either way, so
        // it goes no further.
        if(nearest!=null && Distance(new Point(nearest.X,nearest.Y),mouse)<=18)
        {
            edge.Waypoints.Remove(nearest);
            ViewModel!.SelectedEdge=edge;
            Redraw();
        }
        e.Handled=true;
    }
    private void DrawWaypointHandles(ProgramEdge edge)
    {
        foreach(var waypoint in edge.Waypoints)
        {
            var handle=new Ellipse{Width=10,Height=10,Fill=Brushes.White,Stroke=BrushFor(edge.Kind),StrokeThickness=2,Cursor=Cursors.SizeAll,ToolTip="Drag to move. Right-click to remove."};
            // Pressing a handle drags its own bend point directly, without the nearest-point
            // search used when the line is grabbed.
            handle.MouseLeftButtonDown+=(_,e)=>{_dragEdge=edge;_dragWaypoint=waypoint;Surface!.CaptureMouse();e.Handled=true;};
            // Right-click on a handle removes that bend point.
            handle.MouseRightButtonDown+=(_,e)=>RemoveNearestWaypoint(edge,e);
            // The 10-unit circle is offset by half its size so it centres on the bend point.
            Canvas.SetLeft(handle,waypoint.X-5);Canvas.SetTop(handle,waypoint.Y-5);Surface!.Children.Add(handle);
        }
    }
    private static (int SegmentIndex,Point Point,double Distance) FindNearestSegment(IReadOnlyList<Point> points,Point mouse)
    {
        // Needs at least one point. Segment i runs from points[i] to points[i+1]. Because the test
        // is a strict <, a tie keeps the earlier segment.
        int best=0; Point bestPoint=points[0]; double bestDistance=double.MaxValue;
        for(int i=0;i<points.Count-1;i++)
        {
            var candidate=ClosestPointOnSegment(points[i],points[i+1],mouse);
            double d=Distance(candidate,mouse);
            if(d<bestDistance){bestDistance=d;best=i;bestPoint=candidate;}
        }
        return (best,bestPoint,bestDistance);
    }
    private static Point ClosestPointOnSegment(Point a,Point b,Point p)
    {
        // A segment shorter than about 0.01 units counts as a single point.
        var ab=b-a;double lengthSquared=ab.X*ab.X+ab.Y*ab.Y;
        if(lengthSquared<=0.0001)return a;
        // Vector.Multiply of two vectors is their dot product, so t is the projection along ab,
        // clamped to the segment. Example: a (0,0), b (100,0), p (30,40) gives t 0.3 and the point
        // (30,0); p (-20,5) clamps to a.
        double t=Math.Clamp(Vector.Multiply(p-a,ab)/lengthSquared,0,1);
        return a+ab*t;
    }
    private static Point PointAtDistance(IReadOnlyList<Point> points,double target)
    {
        double traveled=0;
        for(int i=0;i<points.Count-1;i++)
        {
            double length=Distance(points[i],points[i+1]);
            // Zero-length segments are skipped, so the ratio never divides by zero. Example: legs
            // of 12 and 100 with target 24 land in the second leg at 12/100 of its length.
            if(traveled+length>=target && length>0)
            {
                double ratio=(target-traveled)/length;
                return points[i]+(points[i+1]-points[i])*ratio;
            }
            traveled+=length;
        }
        // A route shorter than the target returns its last point.
        return points[^1];
    }
    private static Point PointAtHalfLength(IReadOnlyList<Point> points)
    {
        // The first pass sums the full length; the second walks to half of it, as PointAtDistance
        // does.
        double total=0;
        for(int i=0;i<points.Count-1;i++)total+=Distance(points[i],points[i+1]);
        double half=total/2,traveled=0;
        for(int i=0;i<points.Count-1;i++)
        {
            double length=Distance(points[i],points[i+1]);
            if(traveled+length>=half && length>0)
            {
                double ratio=(half-traveled)/length;
                return points[i]+(points[i+1]-points[i])*ratio;
            }
            traveled+=length;
        }
        return points[^1];
    }
    /// <summary>
    /// Screen Y grows downward, so Top is (0,-1). Auto falls back to Right, as in PortPoint.
    /// </summary>
    private static Vector SideVector(ConnectorSide side)=>side switch{ConnectorSide.Left=>new Vector(-1,0),ConnectorSide.Top=>new Vector(0,-1),ConnectorSide.Right=>new Vector(1,0),ConnectorSide.Bottom=>new Vector(0,1),_=>new Vector(1,0)};
    private void DrawArrowHead(Point tip,Point previous,Brush brush)
    {
        var direction=tip-previous;
        // Coincident points have no direction, so the arrow then points down.
        if(direction.Length<0.1)direction=new Vector(0,1);
        direction.Normalize();
        var incoming=-direction;
        // Rotating the incoming direction by 90 degrees gives the base direction. The triangle's
        // tip is on the port, with a base 10 units back and 9 units wide.
        var normal=new Vector(-incoming.Y,incoming.X);
        var baseCenter=tip+incoming*10;
        Surface!.Children.Add(new Polygon{Points=new PointCollection{tip,baseCenter+normal*4.5,baseCenter-normal*4.5},Fill=brush,Stroke=brush,StrokeThickness=1,IsHitTestVisible=false});
    }
    /// <summary>
    /// Next lines and any other kind not listed are slate grey.
    /// </summary>
    private static Brush BrushFor(EdgeKind kind)=>kind switch{EdgeKind.Jump=>Brushes.DarkOrange,EdgeKind.True=>Brushes.SeaGreen,EdgeKind.Return=>Brushes.MediumPurple,EdgeKind.Custom=>Brushes.SteelBlue,_=>Brushes.SlateGray};

    /// <summary>
    /// Each call builds a new brush for the listed Function values; every other value gets plain
    /// white.
    /// </summary>
    private static Brush FillFor(ProgramNode n) => n.Function switch
    {
        1 or 2 or 12 or 13=>new SolidColorBrush(Color.FromRgb(244,239,255)),
        16 or 18=>new SolidColorBrush(Color.FromRgb(255,248,225)),
        3 or 4=>new SolidColorBrush(Color.FromRgb(235,247,255)),
        8 or 11=>new SolidColorBrush(Color.FromRgb(238,246,255)),
        9 or 10=>new SolidColorBrush(Color.FromRgb(255,240,246)),
        5 or 6 or 7 or 50 or 51 or 52=>new SolidColorBrush(Color.FromRgb(235,248,240)),
        _=>Brushes.White
    };

    private void DrawNode(ProgramNode node)
    {
        // A node is highlighted when it is in the local multi-selection or is the model's selected
        // node.
        bool selected=_selectedNodeIds.Contains(node.Id)||ViewModel!.SelectedNode==node;
        FrameworkElement shape=IsDecision(node)?CreateDecisionNode(node,selected):CreateRectangleNode(node,selected);
        shape.MouseLeftButtonDown+=(_,e)=>
        {
            // A double-click opens the block's configuration instead of starting a drag.
            if(e.ClickCount==2){ViewModel!.ConfigureNode(node,Window.GetWindow(this));e.Handled=true;Redraw();return;}
            BeginNodeDrag(node,e);
        };
        shape.MouseRightButtonDown+=(_,e)=>
        {
            PrepareNodeContextSelection(node);
            ShowNodeContextMenu(node,shape);
            e.Handled=true;
        };
        Canvas.SetLeft(shape,node.X);
        Canvas.SetTop(shape,node.Y);
        Surface!.Children.Add(shape);
        // Ports are added after the shape so they sit above it and get clicks first.
        foreach(var side in PortsFor(node)) DrawPort(node,side);
    }
    private static IEnumerable<ConnectorSide> PortsFor(ProgramNode node)
        => new[]{ConnectorSide.Left,ConnectorSide.Top,ConnectorSide.Right,ConnectorSide.Bottom};

    private void DrawPortLabel(ProgramNode node,ConnectorSide side,string text,Brush brush)
    {
        var point=PortPoint(node,side);
        var label=new TextBlock
        {
            Text=text,
            FontSize=9,
            FontWeight=FontWeights.SemiBold,
            Foreground=brush,
            IsHitTestVisible=false,
            Background=Brushes.White
        };
        Canvas.SetLeft(label,point.X+7);
        // The label sits 7 units right of the port point: above it on the Right side, below it on
        // every other side.
        Canvas.SetTop(label,side==ConnectorSide.Right?point.Y-9:point.Y+6);
        Surface!.Children.Add(label);
    }
    private FrameworkElement CreateRectangleNode(ProgramNode node,bool selected)
    {
        // Only the active block, not lines connected to it, uses the simulation colour.
        bool active=ViewModel?.ActiveSimulationNode?.Id==node.Id;
        // The active simulation colour overrides the selection colour, and selection overrides the
        // default border.
        var stroke=active?Brushes.OrangeRed:selected?new SolidColorBrush(Color.FromRgb(0,120,212)):new SolidColorBrush(Color.FromRgb(184,194,207));
        double thickness=active?4:(selected?2.5:1.0);
        // Function 0 and 1 nodes get strongly rounded corners; all others get nearly square ones.
        var border=new Border{Width=NormalWidth,Height=NormalHeight,CornerRadius=new CornerRadius(node.Function is 0 or 1?24:4),Background=FillFor(node),
            BorderBrush=stroke,BorderThickness=new Thickness(thickness),Padding=new Thickness(7,5,7,5),
            Cursor=Cursors.SizeAll,ToolTip=BuildToolTip(node),
            Effect=new System.Windows.Media.Effects.DropShadowEffect{BlurRadius=active?9:4,Opacity=active?.35:.08,ShadowDepth=1,Color=active?Colors.OrangeRed:Colors.Black}};

        border.Child=CreateNodeText(node);
        return border;
    }
    private FrameworkElement CreateDecisionNode(ProgramNode node,bool selected)
    {
        var grid=new Grid{Width=DecisionWidth,Height=DecisionHeight,Cursor=Cursors.SizeAll,ToolTip=BuildToolTip(node)};
        bool active=ViewModel?.ActiveSimulationNode?.Id==node.Id;
        grid.Children.Add(new Polygon{
            Points=new PointCollection{new Point(90,1),new Point(179,35),new Point(90,69),new Point(1,35)},
            Fill=FillFor(node),
            Stroke=active?Brushes.OrangeRed:selected?new SolidColorBrush(Color.FromRgb(0,120,212)):new SolidColorBrush(Color.FromRgb(178,153,84)),
            StrokeThickness=active?4:(selected?2.5:1.2)
        });
        var text=CreateNodeText(node);
        // The wide side margins keep the text inside the narrowing diamond.
        text.Margin=new Thickness(24,10,24,8);
        grid.Children.Add(text);
        return grid;
    }
    private static Grid CreateNodeText(ProgramNode node)
    {
        var textGrid=new Grid{Margin=new Thickness(6,IsDecision(node)?0:3,6,0)};
        // A RenderTransform shifts the text up 6 units without changing layout, moving it toward
        // the diamond's wider middle.
        if(IsDecision(node)) textGrid.RenderTransform=new TranslateTransform(0,-6);
        textGrid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        textGrid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        // When the node has a 'P' value, the caption shows it after the title as " · P" plus the
        // value; long text ends in an ellipsis.
        var caption=new TextBlock{Text=string.IsNullOrWhiteSpace(node.Get('P'))?node.Title:node.Title+" · P"+node.Get('P'),FontWeight=FontWeights.SemiBold,FontSize=18,
            TextTrimming=TextTrimming.CharacterEllipsis,
            Foreground=new SolidColorBrush(Color.FromRgb(29,39,52)),VerticalAlignment=VerticalAlignment.Center,
            HorizontalAlignment=HorizontalAlignment.Center,TextAlignment=TextAlignment.Center,
            MaxWidth=IsDecision(node)?NormalWidth-36:NormalWidth-16};
        var parameter=new TextBlock{Text=node.VisualDetail,Foreground=Brushes.SlateGray,FontSize=14,
            HorizontalAlignment=HorizontalAlignment.Center,TextAlignment=TextAlignment.Center,
            TextTrimming=TextTrimming.CharacterEllipsis,MaxWidth=IsDecision(node)?NormalWidth-44:NormalWidth-16,
            Margin=new Thickness(0,1,0,0)};
        Grid.SetRow(caption,0);Grid.SetRow(parameter,1);
        textGrid.Children.Add(caption);textGrid.Children.Add(parameter);
        return textGrid;
    }
    private void BeginNodeDrag(ProgramNode node,MouseButtonEventArgs e)
    {
        Focus();
        // With Ctrl held, a click toggles the node: HashSet.Add returns false when the id is
        // already present, and the id is then removed.
        if((Keyboard.Modifiers & ModifierKeys.Control)==ModifierKeys.Control)
        {
            if(!_selectedNodeIds.Add(node.Id))_selectedNodeIds.Remove(node.Id);
        }
        else if(!_selectedNodeIds.Contains(node.Id))
        {
            _selectedNodeIds.Clear();_selectedNodeIds.Add(node.Id);
        }
        // A Ctrl-click that removes the only selected node would leave nothing to drag, so that
        // node is added back.
        if(_selectedNodeIds.Count==0)_selectedNodeIds.Add(node.Id);
        ViewModel!.SelectedNode=node;
        ViewModel.SelectedEdge=null;
        _dragNode=node;
        _mouseStart=e.GetPosition(Surface);
        _dragStarts.Clear();
        // Every selected node's start position is recorded so the whole group moves together.
        foreach(var selected in ViewModel.Nodes.Where(n=>_selectedNodeIds.Contains(n.Id)))
            _dragStarts[selected.Id]=new Point(selected.X,selected.Y);
        Surface!.CaptureMouse();
        e.Handled=true;
        Redraw();
    }

    private void DrawPort(ProgramNode node,ConnectorSide side)
    {
        var point=PortPoint(node,side);
        // Function 2 and 13 nodes get purple ports.
        bool jumpPort=node.Function is 2 or 13;
        var brush=jumpPort?Brushes.MediumPurple:new SolidColorBrush(Color.FromRgb(0,120,212));
        var port=new Ellipse
        {
            Width=PortSize,
            Height=PortSize,
            Fill=Brushes.White,
            Stroke=brush,
            StrokeThickness=2,
            Cursor=Cursors.Cross,
            ToolTip=PortTip(node,side)
        };
        port.MouseLeftButtonDown+=(_,e)=>
        {
            if(ViewModel==null){e.Handled=true;return;}
            // A type chosen earlier from the port menu wins; otherwise the model offers the next
            // free outgoing type. No free type means the node has used all its permitted
            // connections.
            var kind=_nextConnectionKind ?? ViewModel.GetNextAvailableConnectionKind(node);
            if(kind==null)
            {
                ViewModel.Status="All permitted outgoing connections are already in use.";
                e.Handled=true;
                return;
            }
            if(!ViewModel.CanStartConnection(node,kind.Value,out string reason))
            {
                ViewModel.Status=reason;
                e.Handled=true;
                return;
            }
            // The chosen kind is kept for the mouse-up handler, which creates the line with it.
            _nextConnectionKind=kind;
            // The preview starts with zero length at the port and follows the mouse from then on.
            _connectFrom=node; _connectFromSide=side;_preview=CreatePreview(point,point);Surface!.CaptureMouse();e.Handled=true;Redraw();
        };
        port.MouseRightButtonDown+=(_,e)=>{ShowConnectionTypeMenu(node,side,port);e.Handled=true;};
        // Half of PortSize, so the circle centres on the port point.
        Canvas.SetLeft(port,point.X-PortSize/2);Canvas.SetTop(port,point.Y-PortSize/2);Surface!.Children.Add(port);
    }
    private void ShowConnectionTypeMenu(ProgramNode node,ConnectorSide side,FrameworkElement placementTarget)
    {
        var menu=new ContextMenu();
        foreach(var (label,kind) in AllowedConnectionKinds(node))
        {
            bool available=false;string reason="";
            // Each permitted type is offered, disabled when the model refuses to start it. The
            // refusal reason is not shown here.
            if(ViewModel!=null)available=ViewModel.CanStartConnection(node,kind,out reason);
            var item=new MenuItem{
                Header=available?label:label+" (already connected)",
                IsCheckable=true,
                IsChecked=_nextConnectionKind==kind,
                IsEnabled=available
            };
            item.Click+=(_,_)=>
            {
                // Choosing a type only affects the next connection drag; the status text tells the
                // user what to do next.
                _nextConnectionKind=kind;
                ViewModel!.Status=label+" selected. Drag from a connector to the target connector.";
            };
            menu.Items.Add(item);
        }
        menu.PlacementTarget=placementTarget;
        menu.IsOpen=true;
    }
    private static IEnumerable<(string,EdgeKind)> AllowedConnectionKinds(ProgramNode node)
    {
        // Function 1 nodes allow no outgoing lines. Every other node allows code flow, Function 2
        // adds Jump, and Function 13 adds Return and Jump.
        if(node.Function==1) yield break;
        yield return("Code flow",EdgeKind.Next);
        if(node.Function==2) yield return("Jump",EdgeKind.Jump);
        if(node.Function==13)
        {
            yield return("Return",EdgeKind.Return);
            yield return("Jump",EdgeKind.Jump);
        }
    }

    private void PrepareNodeContextSelection(ProgramNode node)
    {
        // A right-click on a node outside the selection selects it alone. A right-click on a node
        // already selected keeps the group, so the menu acts on all of it.
        if(!_selectedNodeIds.Contains(node.Id)){_selectedNodeIds.Clear();_selectedNodeIds.Add(node.Id);}
        ViewModel!.SelectedNode=node;
        ViewModel.SelectedEdge=null;
    }

    private void ShowNodeContextMenu(ProgramNode node,FrameworkElement placementTarget)
    {
        var menu=new ContextMenu();
        // Configuring is only possible when exactly one block is selected.
        var configure=new MenuItem{Header="Configure block…",IsEnabled=_selectedNodeIds.Count==1};
        configure.Click+=(_,_)=>{ViewModel!.ConfigureNode(node,Window.GetWindow(this));Redraw();};
        menu.Items.Add(configure);

        var set=new MenuItem{Header=_selectedNodeIds.Count>1?$"Set subprogram for {_selectedNodeIds.Count} blocks":"Set subprogram"};
        var none=new MenuItem{Header="Main program (no P value)"};
        none.Click+=(_,_)=>ApplySubProgram(null);
        set.Items.Add(none);
        set.Items.Add(new Separator());
        for(int p=1;p<=32;p++)
        {
            // A C# for variable is shared by all closures made in the loop, so each item copies
            // its own value. Without the copy, every item would apply 33.
            int selectedP=p;
            var item=new MenuItem{Header=$"P{p}"};
            item.Click+=(_,_)=>ApplySubProgram(selectedP);
            set.Items.Add(item);
        }
        menu.Items.Add(set);
        menu.PlacementTarget=placementTarget;
        menu.IsOpen=true;
    }

    private void ApplySubProgram(int? subProgram)
    {
        if(ViewModel==null)return;
        // Nodes are passed in the order they appear in Nodes, not in the order they were selected.
        var selected=ViewModel.Nodes.Where(n=>_selectedNodeIds.Contains(n.Id)).ToList();
        ViewModel.SetSubProgram(selected,subProgram);
        Redraw();
    }

    private void ShowEdgeContextMenu(ProgramEdge edge,FrameworkElement placementTarget)
    {
        if(ViewModel==null)return;
        ViewModel.SelectedEdge=edge;ViewModel.SelectedNode=null;
        var source=ViewModel.Find(edge.FromId);
        var menu=new ContextMenu();
        var typeMenu=new MenuItem{Header="Line type"};
        if(source!=null)
        {
            foreach(var (label,kind) in AllowedConnectionKinds(source))
            {
                // CanConnect receives the line being edited, so the model can check the new type
                // as a replacement for it rather than as an added line.
                var target=ViewModel.Find(edge.ToId);
                bool available=target!=null && ViewModel.CanConnect(source,target,kind,edge,out _);
                var item=new MenuItem{
                    Header=available?label:label+" (already connected)",
                    IsCheckable=true,
                    IsChecked=edge.Kind==kind,
                    IsEnabled=available
                };
                item.Click+=(_,_)=>{SetEdgeKind(edge,kind);Redraw();};
                typeMenu.Items.Add(item);
            }
        }
        menu.Items.Add(typeMenu);
        var remove=new MenuItem{Header="Remove all drag points",IsEnabled=edge.Waypoints.Count>0};
        // Clearing the bend points returns the line to automatic routing.
        remove.Click+=(_,_)=>{edge.Waypoints.Clear();Redraw();};
        menu.Items.Add(remove);
        menu.Items.Add(new Separator());
        var delete=new MenuItem{Header="Delete line"};
        // Removing the line from Edges raises a collection change, which also redraws through
        // Changed.
        delete.Click+=(_,_)=>{ViewModel.Edges.Remove(edge);ViewModel.SelectedEdge=null;Redraw();};
        menu.Items.Add(delete);
        menu.PlacementTarget=placementTarget;
        menu.IsOpen=true;
    }
    private void SetEdgeKind(ProgramEdge edge,EdgeKind kind)
    {
        var source=ViewModel?.Find(edge.FromId);
        var target=ViewModel?.Find(edge.ToId);
        if(source==null||target==null)return;
        // A refused type leaves the line unchanged and shows the reason in the status bar.
        if(!ViewModel!.CanConnect(source,target,kind,edge,out var reason))
        {
            ViewModel.Status=reason;
            return;
        }
        // Jump and Return get fixed labels; every other kind has its label cleared.
        edge.Kind=kind;edge.Label=kind is EdgeKind.Jump ? "Jump" : kind is EdgeKind.Return ? "Return" : "";
        // The source node's target mode and 'T' parameter are kept in step with the new line type
        // for Function 2 and 13 nodes.
        if(source.Function==2 && kind==EdgeKind.Jump)source.TargetMode=FlowTargetMode.ConnectedBlock;
        if(source.Function==13 && kind==EdgeKind.Return)source.SetParameter('T',"0");
        if(source.Function==13 && kind==EdgeKind.Jump){source.TargetMode=FlowTargetMode.ConnectedBlock;source.SetParameter('T',"2");}
    }
    private static string PortTip(ProgramNode node,ConnectorSide side)
        => $"Code flow connector: {side}. Right-click to choose another permitted line type.";

    /// <summary>
    /// The tooltip shows the title, the summary (or "No parameters") and, when present, the comment
    /// in grey italics.
    /// </summary>
    private static object BuildToolTip(ProgramNode node)
    {
        var panel=new StackPanel{MaxWidth=360};
        panel.Children.Add(new TextBlock{Text=node.Title,FontWeight=FontWeights.SemiBold});
        panel.Children.Add(new TextBlock{Text=string.IsNullOrWhiteSpace(node.Summary)?"No parameters":node.Summary,Margin=new Thickness(0,4,0,0),TextWrapping=TextWrapping.Wrap});
        if(!string.IsNullOrWhiteSpace(node.Comment))panel.Children.Add(new TextBlock{Text=node.Comment,Margin=new Thickness(0,5,0,0),FontStyle=FontStyles.Italic,Foreground=Brushes.Gray,TextWrapping=TextWrapping.Wrap});
        return panel;
    }
    /// <summary>
    /// The preview is a straight dashed line that ignores the mouse, so the release still reaches
    /// Surface.
    /// </summary>
    private static Path CreatePreview(Point p0,Point p1) => new()
    {
        Data=new PathGeometry(new[]{new PathFigure(p0,new PathSegment[]{new LineSegment(p1,true)},false)}),
        Stroke=Brushes.DodgerBlue,
        StrokeThickness=2,
        StrokeDashArray=new DoubleCollection{4,3},
        IsHitTestVisible=false
    };
    private void SurfaceMouseMove(object s,MouseEventArgs e)
    {
        var mouse=e.GetPosition(Surface);
        if(_dragEdge!=null && _dragWaypoint!=null && e.LeftButton==MouseButtonState.Pressed)
        {
            // Dragging a bend point wins over all other actions. The point is kept at least 10
            // units from the top and left edges.
            _dragWaypoint.X=Math.Max(10,mouse.X);_dragWaypoint.Y=Math.Max(10,mouse.Y);Redraw();return;
        }
        if(_dragNode!=null&&e.LeftButton==MouseButtonState.Pressed&&ViewModel!=null&&_dragStarts.TryGetValue(_dragNode.Id,out var primaryOld))
        {
            var delta=mouse-_mouseStart;
            var primaryDesired=new Point(primaryOld.X+delta.X,primaryOld.Y+delta.Y);
            // Only the primary node's new position is snapped; the same offset then moves every
            // selected node. Example: primary start (100,40) with mouse offset (37,12) gives
            // (137,52), which snaps to (140,60), an offset of (40,20). Another node at (305,123)
            // moves to (345,143), keeping its own off-grid position.
            var snappedDelta=SnapPoint(primaryDesired)-primaryOld;
            foreach(var node in ViewModel.Nodes.Where(n=>_dragStarts.ContainsKey(n.Id)))
            {
                var start=_dragStarts[node.Id];
                // Each node is clamped to at least 10 on its own, so a group pushed against the
                // edge can be squeezed together.
                node.X=Math.Max(10,start.X+snappedDelta.X);
                node.Y=Math.Max(10,start.Y+snappedDelta.Y);
            }
        }
        if(_marqueeActive && e.LeftButton==MouseButtonState.Pressed)UpdateMarquee(mouse);
        // A new preview is made on every move while connecting, from the source port to the mouse.
        if(_connectFrom!=null){_preview=CreatePreview(PortPoint(_connectFrom,_connectFromSide),mouse);Redraw();}
    }
    private void UpdateMarquee(Point p)
    {
        // Min and Abs turn any two corners into a rectangle, so the marquee can be dragged in any
        // direction.
        double x=Math.Min(_marqueeStart.X,p.X),y=Math.Min(_marqueeStart.Y,p.Y),width=Math.Abs(p.X-_marqueeStart.X),height=Math.Abs(p.Y-_marqueeStart.Y);
        _marquee=new Rectangle{Width=width,Height=height,Fill=new SolidColorBrush(Color.FromArgb(35,0,120,212)),Stroke=new SolidColorBrush(Color.FromRgb(0,120,212)),StrokeThickness=1,StrokeDashArray=new DoubleCollection{4,3},IsHitTestVisible=false};
        Canvas.SetLeft(_marquee,x);Canvas.SetTop(_marquee,y);Redraw();
    }

    private void SurfaceMouseUp(object s,MouseButtonEventArgs e)
    {
        var p=e.GetPosition(Surface);
        if(_connectFrom!=null && ViewModel!=null)
        {
            // Takes the nearest port of any other node. With no other nodes, FirstOrDefault
            // returns a default tuple whose Node is null.
            var target=ViewModel.Nodes.Where(n=>n!=_connectFrom).SelectMany(n=>PortsFor(n).Select(side=>(Node:n,Side:side,Point:PortPoint(n,side)))).OrderBy(c=>Distance(c.Point,p)).FirstOrDefault();
            // The release must land within 55 units of that port. Otherwise no line is made, and
            // the model decides whether the attempt succeeds.
            if(target.Node!=null && Distance(target.Point,p)<55)
            {
                var kind=_nextConnectionKind ?? EdgeKind.Next;
                ViewModel.TryConnect(_connectFrom,target.Node,kind,_connectFromSide,target.Side);
            }
        }
        if(_marqueeActive && ViewModel!=null)
        {
            var rect=MarqueeRect(p);
            // Without Ctrl the marquee replaces the selection; with Ctrl it adds to it.
            if((Keyboard.Modifiers & ModifierKeys.Control)!=ModifierKeys.Control)_selectedNodeIds.Clear();
            foreach(var node in ViewModel.Nodes)
            {
                var nodeRect=new Rect(node.X,node.Y,NodeWidth(node),NodeHeight(node));
                // A node is selected when it touches the marquee, even partly.
                if(rect.IntersectsWith(nodeRect))_selectedNodeIds.Add(node.Id);
            }
            // The model's selected node becomes the first selected node in Nodes order, or null
            // when none is selected.
            ViewModel.SelectedNode=ViewModel.Nodes.FirstOrDefault(n=>_selectedNodeIds.Contains(n.Id));
        }
        _dragEdge=null;_dragWaypoint=null;
        // Every release ends all drags, connections and marquees, whichever was active, and
        // releases capture.
        _dragNode=null;_dragStarts.Clear();_connectFrom=null;_connectFromSide=ConnectorSide.Auto;_nextConnectionKind=null;_preview=null;_marqueeActive=false;_marquee=null;Surface.ReleaseMouseCapture();Redraw();
    }
    private Rect MarqueeRect(Point p)=>new(Math.Min(_marqueeStart.X,p.X),Math.Min(_marqueeStart.Y,p.Y),Math.Abs(p.X-_marqueeStart.X),Math.Abs(p.Y-_marqueeStart.Y));
    private void SurfaceMouseDown(object s,MouseButtonEventArgs e)
    {
        // Only presses on the empty canvas itself start a marquee; presses on shapes have those
        // shapes as their source.
        if(ReferenceEquals(e.OriginalSource,Surface) && ViewModel!=null)
        {
            Focus();
            ViewModel.SelectedEdge=null;_marqueeActive=true;_marqueeStart=e.GetPosition(Surface);
            // Ctrl keeps the current selection so the marquee can add to it.
            if((Keyboard.Modifiers & ModifierKeys.Control)!=ModifierKeys.Control){_selectedNodeIds.Clear();ViewModel.SelectedNode=null;}
            Surface.CaptureMouse();e.Handled=true;
        }
    }
    private static double Distance(Point a,Point b) => Math.Sqrt(Math.Pow(a.X-b.X,2)+Math.Pow(a.Y-b.Y,2));
    /// <summary>
    /// Only a FunctionDefinition can be dropped, and only as a copy.
    /// </summary>
    private void OnDragOver(object s,DragEventArgs e){e.Effects=e.Data.GetDataPresent(typeof(FunctionDefinition))?DragDropEffects.Copy:DragDropEffects.None;e.Handled=true;}
    private void OnDrop(object s,DragEventArgs e){
        if(ViewModel==null||!e.Data.GetDataPresent(typeof(FunctionDefinition)))return;
        var def=(FunctionDefinition)e.Data.GetData(typeof(FunctionDefinition))!;
        // The drop point is snapped before the model adds the block.
        var pos=SnapPoint(e.GetPosition(Surface));
        ViewModel.AddFunction(def,pos);
        // When the model has a selected node after adding, that node is snapped and clamped again
        // and its configuration opens at once.
        if(ViewModel.SelectedNode!=null){
            var snapped=SnapPoint(new Point(ViewModel.SelectedNode.X,ViewModel.SelectedNode.Y));
            ViewModel.SelectedNode.X=Math.Max(10,snapped.X);
            ViewModel.SelectedNode.Y=Math.Max(10,snapped.Y);
            ViewModel.ConfigureNode(ViewModel.SelectedNode,Window.GetWindow(this));
        }
    }
    private void OnPreviewMouseWheel(object sender,MouseWheelEventArgs e)
    {
        // Without Ctrl the wheel is left unhandled, so the view scrolls as usual.
        if((Keyboard.Modifiers & ModifierKeys.Control)!=ModifierKeys.Control) return;
        double old=_zoom;
        // Each notch scales by 1.1 or 1/1.1, within 20% to 200%: 1.0 becomes 1.1, then 1.21.
        _zoom=Math.Clamp(_zoom*(e.Delta>0?1.1:1/1.1),.2,2);
        // At a limit the zoom does not change, and the wheel event is left unhandled.
        if(Math.Abs(old-_zoom)<.001)return;
        ZoomTransform.ScaleX=_zoom;ZoomTransform.ScaleY=_zoom;ZoomLabel.Text=$"{_zoom:P0}";
        UpdateSurfaceExtent();
        e.Handled=true;
    }
    private void FitGraphClick(object sender,RoutedEventArgs e)=>FitGraphToView();
    private void FitGraphToView()
    {
        // Needs nodes and a laid-out view.
        if(ViewModel==null||ViewModel.Nodes.Count==0||Viewport.ActualWidth<=0||Viewport.ActualHeight<=0)return;
        PanTransform.X=0;PanTransform.Y=0;
        double minX=ViewModel.Nodes.Min(n=>n.X);
        double minY=ViewModel.Nodes.Min(n=>n.Y);
        double maxX=ViewModel.Nodes.Max(n=>n.X+NodeWidth(n));
        double maxY=ViewModel.Nodes.Max(n=>n.Y+NodeHeight(n));
        if(ViewModel.Edges.SelectMany(e=>e.Waypoints).Any())
        {
            minX=Math.Min(minX,ViewModel.Edges.SelectMany(e=>e.Waypoints).Min(w=>w.X));
            minY=Math.Min(minY,ViewModel.Edges.SelectMany(e=>e.Waypoints).Min(w=>w.Y));
            maxX=Math.Max(maxX,ViewModel.Edges.SelectMany(e=>e.Waypoints).Max(w=>w.X));
            maxY=Math.Max(maxY,ViewModel.Edges.SelectMany(e=>e.Waypoints).Max(w=>w.Y));
        }
        // The 120-unit margin matches UpdateSurfaceExtent.
        double contentWidth=Math.Max(1,maxX-minX+120);
        double contentHeight=Math.Max(1,maxY-minY+120);
        // The fit can shrink the view to 20% but never enlarges it past 100%. Example: content
        // 1400×520 in a 1000×600 view gives min(0.714, 1.15), so zoom 0.714.
        _zoom=Math.Clamp(Math.Min(Viewport.ActualWidth/contentWidth,Viewport.ActualHeight/contentHeight),.2,1.0);
        ZoomTransform.ScaleX=_zoom;ZoomTransform.ScaleY=_zoom;ZoomLabel.Text=$"{_zoom:P0}";
        UpdateSurfaceExtent();
        // The content centre is scaled by zoom to give scroll offsets. The Max stops negative
        // offsets when the content fits near the origin.
        double centerX=((minX+maxX)/2)*_zoom;
        double centerY=((minY+maxY)/2)*_zoom;
        Viewport.ScrollToHorizontalOffset(Math.Max(0,centerX-Viewport.ActualWidth/2));
        Viewport.ScrollToVerticalOffset(Math.Max(0,centerY-Viewport.ActualHeight/2));
    }
    /// <summary>
    /// With several nodes selected, each is made the model's selected node in turn and deleted.
    /// ToList copies the list first, because deleting changes Nodes during the loop. With one or
    /// none selected, the command acts on the model's current selection.
    /// </summary>
    private void OnKeyDown(object s,KeyEventArgs e){if(e.Key==Key.Delete&&ViewModel!=null){if(_selectedNodeIds.Count>1){foreach(var node in ViewModel.Nodes.Where(n=>_selectedNodeIds.Contains(n.Id)).ToList()){ViewModel.SelectedNode=node;ViewModel.DeleteCommand.Execute(null);}_selectedNodeIds.Clear();}else ViewModel.DeleteCommand.Execute(null);e.Handled=true;}}
}
