/*
 * Backs the designer's main window: a graph of program blocks (Nodes) joined by typed connections
 * (Edges), kept in step with firmware code text and a step-by-step simulator. Importing parses the
 * text into blocks and chains them with Code flow edges, while exporting writes Jump and Return
 * edges back into block parameters and regenerates the text. Renumber assigns line numbers by
 * walking Code flow edges from Start, and validation, export, deletion and simulation reset all
 * call it first. The simulator is rebuilt on reset and advanced by a 500 ms dispatcher timer while
 * running.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using SmartCodeDesigner.Infrastructure;
using SmartCodeDesigner.Models;
using SmartCodeDesigner.Services;

namespace SmartCodeDesigner.ViewModels;

public sealed class MainViewModel:ObservableObject
{
    ProgramNode? _selectedNode;
    public ObservableCollection<ProgramNode> Nodes { get; } = [];
    public ObservableCollection<ProgramEdge> Edges { get; } = [];
    /// <summary>
    /// Function code 0 is the Start block, which CreateNewProgram and ImportCode create themselves,
    /// so it is kept out of the selectable functions.
    /// </summary>
    public ObservableCollection<FunctionDefinition> Functions { get; } = new(
        FunctionCatalog.All.Where(f => f.Code != 0));
    public ObservableCollection<ValidationIssue> ValidationIssues { get; } = [];
    public ObservableCollection<string> SimulationLog { get; } = [];
    /// <summary>
    /// Only one direction is offered, and AutoLayout forces the field back to it.
    /// </summary>
    public IReadOnlyList<DiagramFlowDirection> FlowDirections { get; } =
        new[]{DiagramFlowDirection.TopToBottom};
    ProgramEdge? _selectedEdge;
    DiagramFlowDirection _flowDirection;
    public ProgramNode? SelectedNode
    {
        get=>_selectedNode;
        set
        {
            if(Set(ref _selectedNode,value,nameof(SelectedNode)))
                UpdateCodeLineInfo(value?.LineNumber ?? 1);
        }
    }

    public ProgramEdge? SelectedEdge { get=>_selectedEdge; set=>Set(ref _selectedEdge,value,nameof(SelectedEdge)); }
    string _codeText="";
    public string CodeText
    {
        get=>_codeText;
        // The gutter numbers are derived from the text, so they are re-raised here, and the line
        // info is re-clamped because the line count may have shrunk.
        set { if(Set(ref _codeText,value,nameof(CodeText))) { Raise(nameof(CodeLineNumbers)); UpdateCodeLineInfo(SelectedNode?.LineNumber ?? 1); } }
    }
    string _programComment="";
    public string Status { get=>_status; set=>Set(ref _status,value,nameof(Status)); }

    public string ProgramComment
    {
        get=>_programComment;
        // Null is stored as an empty string. The comment's line count moves the first program
        // line, so connections are recompiled, which renumbers against the new ProgramStartLine
        // before jump targets are written.
        set { if(Set(ref _programComment,value ?? "",nameof(ProgramComment))) { CompileConnectionsToFirmware(); Raise(nameof(ProgramStartLine)); } }
    }
    public int ProgramStartLine => ProgramCommentLineCount + 1;
    int ProgramCommentLineCount => string.IsNullOrEmpty(ProgramComment) ? 0 : ProgramComment.Replace("\r\n","\n").Replace('\r','\n').Split('\n').Length;
    public string CodeLineNumbers
    {
        get
        {
            var text = (CodeText ?? "").Replace("\r\n","\n");
            // Empty text still shows one line number; "x\ny\n" shows 3 because the trailing
            // newline leaves an empty last segment.
            var count = text.Length == 0 ? 1 : text.Split('\n').Length;
            return string.Join(Environment.NewLine, Enumerable.Range(1,count));
        }
    }
    string _codeLineInfo="Line 1";
    public string CodeLineInfo { get=>_codeLineInfo; private set=>Set(ref _codeLineInfo,value,nameof(CodeLineInfo)); }
    public ProgramNode? ActiveSimulationNode { get=>_activeSimulationNode; private set=>Set(ref _activeSimulationNode,value,nameof(ActiveSimulationNode)); }
    public string SimulationState { get=>_simulationState; private set=>Set(ref _simulationState,value,nameof(SimulationState)); }
    /// <summary>
    /// Passed to the simulator as its DataString on reset and again before each step.
    /// </summary>
    string _simulationData="0,0,0,0";
    public string SimulationData { get=>_simulationData; set=>Set(ref _simulationData,value,nameof(SimulationData)); }
    public double SimulationA { get=>_simulationA; set=>Set(ref _simulationA,value,nameof(SimulationA)); }
    public double SimulationB { get=>_simulationB; set=>Set(ref _simulationB,value,nameof(SimulationB)); }
    public double SimulationC { get=>_simulationC; set=>Set(ref _simulationC,value,nameof(SimulationC)); }
    public double SimulationD { get=>_simulationD; set=>Set(ref _simulationD,value,nameof(SimulationD)); }
    public double SimulationE { get=>_simulationE; set=>Set(ref _simulationE,value,nameof(SimulationE)); }
    public double SimulationG { get=>_simulationG; set=>Set(ref _simulationG,value,nameof(SimulationG)); }
    public double SimulationH { get=>_simulationH; set=>Set(ref _simulationH,value,nameof(SimulationH)); }
    public double SimulationJ { get=>_simulationJ; set=>Set(ref _simulationJ,value,nameof(SimulationJ)); }
    public double SimulationK { get=>_simulationK; set=>Set(ref _simulationK,value,nameof(SimulationK)); }
    public double SimulationL { get=>_simulationL; set=>Set(ref _simulationL,value,nameof(SimulationL)); }
    public double SimulationM { get=>_simulationM; set=>Set(ref _simulationM,value,nameof(SimulationM)); }
    public double SimulationN { get=>_simulationN; set=>Set(ref _simulationN,value,nameof(SimulationN)); }
    public bool SimulationRunning { get=>_simulationRunning; private set=>Set(ref _simulationRunning,value,nameof(SimulationRunning)); }
    string _status="Ready";
    string _validationSummary="";
    public string ValidationSummary
    {
        get=>_validationSummary;
        private set=>Set(ref _validationSummary,value,nameof(ValidationSummary));
    }
    ProgramNode? _activeSimulationNode;
    string _simulationState="Simulation not started.";
    /// <summary>
    /// Every tick calls StepSimulation on the UI thread; Run starts it and Pause stops it.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _simulationTimer=new()
    {
        Interval=TimeSpan.FromMilliseconds(500)
    };
    ProgramSimulationService? _simulator;
    bool _simulationRunning;
    /// <summary>
    /// Backing fields for the twelve user values, which GetSimulationUserValues hands to the
    /// simulator in a fixed order.
    /// </summary>
    double _simulationA,_simulationB,_simulationC,_simulationD,_simulationE,_simulationG,
        _simulationH,_simulationJ,_simulationK,_simulationL,_simulationM,_simulationN;
    public DiagramFlowDirection FlowDirection
    { get=>_flowDirection; set { if(Set(ref _flowDirection,value,nameof(FlowDirection))) AutoLayout(); } }
    public ICommand ImportCodeCommand { get; }
    public ICommand ExportCodeCommand { get; }
    public ICommand ValidateCommand { get; }
    public ICommand AutoLayoutCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand SaveProjectCommand { get; }
    public ICommand OpenProjectCommand { get; }
    public ICommand OpenCodeCommand { get; }
    public ICommand SaveCodeCommand { get; }
    public ICommand SimulationResetCommand { get; }
    public ICommand SimulationStepCommand { get; }
    public ICommand SimulationRunCommand { get; }
    public ICommand SimulationPauseCommand { get; }

    public MainViewModel()
    {
        // Every command ignores its parameter and has no predicate, so all of them are always
        // enabled.
        ImportCodeCommand=new RelayCommand(_=>ImportCode());ExportCodeCommand=new RelayCommand(_=>ExportCode());
        ValidateCommand=new RelayCommand(_=>Validate());AutoLayoutCommand=new RelayCommand(_=>AutoLayout());
        DeleteCommand=new RelayCommand(_=>DeleteSelected());ClearCommand=new RelayCommand(_=>CreateNewProgram());
        SaveProjectCommand=new RelayCommand(_=>SaveProject());OpenProjectCommand=new RelayCommand(_=>OpenProject());
        OpenCodeCommand=new RelayCommand(_=>OpenCode());SaveCodeCommand=new RelayCommand(_=>SaveCode());
        SimulationResetCommand=new RelayCommand(_=>ResetSimulation());SimulationStepCommand=new RelayCommand(_=>StepSimulation());
        SimulationRunCommand=new RelayCommand(_=>RunSimulation());SimulationPauseCommand=new RelayCommand(_=>PauseSimulation());
        _simulationTimer.Tick+=(_,_)=>StepSimulation();
        // Builds the Start→End graph so the window never opens with an empty diagram.
        CreateNewProgram();
        RefreshCodeLineNumbers();
    }
    public void ConfigureNode(ProgramNode node,Window? owner=null)
    {
        var dialog=new Controls.NodeConfigWindow(node)
        {
            Owner=owner
        };
        dialog.ShowDialog();
        // Runs after the modal dialog closes, so the summary and labels of the configured block
        // show whatever the dialog changed, even if it was cancelled.
        node.RaiseSummary();
        // Refreshes connection labels in case the dialog changed anything that affects them.
        BuildSemanticEdges();
        Status="Configured "+node.Title;
    }
    void CreateNewProgram()
    {
            // The graph is cleared before the comment is reset, so the recompile triggered by
            // ProgramComment runs on an empty graph and cannot rewrite old blocks.
            Nodes.Clear();
            Edges.Clear();
            ProgramComment="";
            var start=new ProgramNode{Function=0,LineNumber=0,X=320,Y=80};
            var end=new ProgramNode{Function=1,LineNumber=1,X=320,Y=260};
            Nodes.Add(start); Nodes.Add(end);
            Connect(start,end,EdgeKind.Next,ConnectorSide.Bottom,ConnectorSide.Top);
            SelectedNode=start;
            Status="New program created";
    }
    public void AddFunction(FunctionDefinition definition,System.Windows.Point position)
    {
        var line=Math.Max(1,Nodes.Count(n=>n.Function != 0)+1);
        foreach(var node in Nodes.Where(n=>n.LineNumber>=line))
            node.LineNumber++;
        var added=new ProgramNode
        {
            Function=definition.Code,
            LineNumber=line,
            X=Math.Max(20,position.X),
            Y=Math.Max(20,position.Y)
        };
        Nodes.Add(added);
        SelectedNode=added;
        Renumber();
        Status=$"Added F{definition.Code} {definition.Name}";
    }
    /// <summary>
    /// Rules are checked in order and the first failure sets reason. A block can have at most one
    /// outgoing edge of each kind, and at most one incoming Code flow edge. ignoredEdge is left out
    /// of the checks so an edge being rerouted does not conflict with itself.
    /// </summary>
    public bool CanConnect(ProgramNode from,ProgramNode to,EdgeKind kind,ProgramEdge? ignoredEdge,out string reason)
    {
        reason="";
        if(from==to){reason="A block cannot connect to itself.";return false;}
        if(from.Function==1){reason="End program cannot have an outgoing connection.";return false;}
        if(to.Function==0){reason="Start cannot have an incoming connection.";return false;}
        // Yes/No kinds are always rejected, whatever the blocks are.
        if(kind is EdgeKind.True or EdgeKind.False)
        { reason="Compare instructions do not use Yes/No lines. F16 activates subprogram I when true and continues through Code flow."; return false; }
        // This query is lazy and is re-run by each Any below against the current Edges.
        var existing=Edges.Where(e=>ignoredEdge==null || e.Id!=ignoredEdge.Id);
        if(existing.Any(e=>e.FromId==from.Id && e.ToId==to.Id && e.Kind==kind))
        {reason="This connection already exists.";return false;}
        if(existing.Any(e=>e.FromId==from.Id && e.Kind==kind))
        {reason=EdgeKindName(kind)+" is already connected from "+from.Title+".";return false;}
        if(kind==EdgeKind.Next && existing.Any(e=>e.ToId==to.Id && e.Kind==EdgeKind.Next))
        {reason=to.Title+" already has an incoming Code flow connection.";return false;}
        return true;
    }
    public bool TryConnect(ProgramNode from,ProgramNode to,EdgeKind kind=EdgeKind.Custom,
        ConnectorSide fromSide=ConnectorSide.Auto,ConnectorSide toSide=ConnectorSide.Auto)
    {
        // Unlike Connect, this reports the rejection reason through Status.
        if(!CanConnect(from,to,kind,null,out var reason)){Status=reason;return false;}
        Edges.Add(new ProgramEdge {FromId=from.Id,ToId=to.Id,Kind=kind,FromSide=fromSide,ToSide=toSide});
        Status=EdgeKindName(kind)+" connection added";
        return true;
    }
    public void Connect(ProgramNode from,ProgramNode to,EdgeKind kind=EdgeKind.Custom,
        ConnectorSide fromSide=ConnectorSide.Auto,ConnectorSide toSide=ConnectorSide.Auto)
    {
        // Rejected connections are skipped silently, which lets import and CreateNewProgram
        // attempt edges without checking first.
        if(!CanConnect(from,to,kind,null,out _)) return;
        Edges.Add(new ProgramEdge {FromId=from.Id,ToId=to.Id,Kind=kind,FromSide=fromSide,ToSide=toSide});
    }
    /// <summary>
    /// Used before a target is chosen, so only the source-side rules of CanConnect are checked
    /// here.
    /// </summary>
    public bool CanStartConnection(ProgramNode from,EdgeKind kind,out string reason)
    {
        reason="";
        if(from.Function==1){reason="End program cannot have an outgoing connection.";return false;}
        if(Edges.Any(e=>e.FromId==from.Id && e.Kind==kind))
        {reason=EdgeKindName(kind)+" is already connected from "+from.Title+".";return false;}
        return true;
    }
    public static string EdgeKindName(EdgeKind kind)=>kind switch
    {
        EdgeKind.True=>"Yes", EdgeKind.False=>"No", EdgeKind.Next=>"Code flow", EdgeKind.Jump=>"Jump", EdgeKind.Return=>"Return", _=>"Custom"
    };
    public ProgramNode? Find(Guid id)=>Nodes.FirstOrDefault(n=>n.Id==id);
    public void NotifyNodeChanged()
    { var node=SelectedNode; if(node!=null) node.RaiseSummary(); }
    public void SetSubProgram(IEnumerable<ProgramNode> nodes,int? subProgram)
    {
        // Start blocks are skipped and duplicates by Id are counted once. A null subProgram writes
        // an empty P, which AutoLayout places in the main lane.
        var targets=nodes.Where(n=>n.Function != 0).DistinctBy(n=>n.Id).ToList();
        foreach(var node in targets) node.SetParameter('P',subProgram.HasValue ? subProgram.Value.ToString() : "");
        Status=subProgram.HasValue ? $"Assigned {targets.Count} block(s) to subprogram P{subProgram.Value}" : $"Assigned {targets.Count} block(s) to the main program";
    }
    void ImportCode()
    {
        try
        {
            // Parse runs before anything is cleared, so if it throws the current diagram is left
            // as it was.
            var program=SmartCodeCodec.Parse(CodeText,out var comment);
            Nodes.Clear();Edges.Clear(); ProgramComment=comment;
            Nodes.Add(new ProgramNode {Function=0,LineNumber=0}); foreach(var node in program) Nodes.Add(node);
            NormalizeParameterOrder();
            BuildControlFlowEdges();
            AutoLayout();
            SelectedNode=Nodes.FirstOrDefault();
            Validate();
            // The count subtracts one for the Start block.
            Status=$"Imported {Nodes.Count-1} instructions";
        }
        catch(Exception ex)
        { MessageBox.Show(ex.Message,"Import failed",MessageBoxButton.OK,MessageBoxImage.Error); }
    }
    void ExportCode()
    {
        // Compiling writes Jump/Return targets into block parameters before emitting.
        // NormalizeParameterOrder fixes the order in which the emitted parameters appear.
        CompileConnectionsToFirmware();
        Renumber();
        NormalizeParameterOrder();
        CodeText=SmartCodeCodec.Emit(Nodes,ProgramComment);
        Validate();
        Status="Code generated from visual program";
    }
    void BuildControlFlowEdges()
    {
        var ordered=Nodes.Where(n=>n.Function != 0).OrderBy(n=>n.LineNumber).ToList();
        var start=Nodes.FirstOrDefault(n=>n.Function==0);
        // Blocks are chained in line order with Code flow edges, and Start is linked to the
        // lowest-numbered block.
        if(start != null && ordered.Count > 0)
            Connect(start,ordered[0],EdgeKind.Next,ConnectorSide.Bottom,ConnectorSide.Top);
        for(int i=0;i<ordered.Count-1;i++)
        {
            Connect(ordered[i],ordered[i+1],EdgeKind.Next);
        }
        foreach(var node in ordered)
        {
            // A function 2 block in Line mode with a numeric S gets a Jump edge to the block on
            // that line; a non-numeric S or a missing line adds no edge. This reverses what
            // CompileConnectionsToFirmware writes.
            if(node.Function==2 && node.TargetMode==FlowTargetMode.Line && int.TryParse(node.Get('S'),out var jump))
            {
                var target=ordered.FirstOrDefault(candidate=>candidate.LineNumber==jump);
                if(target != null)
                    Connect(node,target,EdgeKind.Jump,ConnectorSide.Left,ConnectorSide.Left);
            }
            // Function 13 only encodes a jump when T is "2", matching what
            // CompileConnectionsToFirmware writes for its Jump edges.
            if(node.Function==13 && node.Get('T')=="2" && node.TargetMode==FlowTargetMode.Line && int.TryParse(node.Get('S'),out var endJump))
            {
                var target=ordered.FirstOrDefault(candidate=>candidate.LineNumber==endJump);
                if(target != null)
                    Connect(node,target,EdgeKind.Jump,ConnectorSide.Left,ConnectorSide.Left);
            }
        }
    }
    void AutoLayout()
    {
        // The designer deliberately does not layer nodes by computing/executing
        // the program. It only uses the canonical `P` subprogram parameter.
        var nodes=Nodes.OrderBy(n=>n.Function==0?-1:n.LineNumber).ToList();
        // Each distinct positive P value gets its own lane, sorted. With P values {0,3,7}, lanes
        // are [3,7]: P=3 gives lane 1 (X=740) and P=7 gives lane 2 (X=960). A P of 0, a negative
        // value or an unparsable P gives IndexOf -1+1 = lane 0 (X=520).
        var lanes=nodes.Select(n=>int.TryParse(n.Get('P'),out var p)?p:0).Where(p=>p>0).Distinct().OrderBy(p=>p).ToList();
        for(int i=0;i<nodes.Count;i++)
        {
            var n=nodes[i];
            var p=int.TryParse(n.Get('P'),out var v)?v:0;
            int lane=p==0?0:lanes.IndexOf(p)+1;
            n.X=520+lane*220;
            // Rows follow line order with Start first (sorted as -1), 100 units apart.
            n.Y=60+i*100;
        }
        if(_flowDirection != DiagramFlowDirection.TopToBottom)
        {
            // The field is written directly rather than through the setter, which would call
            // AutoLayout again.
            _flowDirection=DiagramFlowDirection.TopToBottom;
            Raise(nameof(FlowDirection));
        }
        Status="Top-to-bottom layout applied; main flow centred and subprograms placed in right-side lanes";
    }
    void Renumber()
    {
        var startNode=Nodes.FirstOrDefault(n=>n.Function==0); if(startNode!=null) startNode.LineNumber=0;
        var ordered=new List<ProgramNode>();
        var visited=new HashSet<Guid>();
        // Follows Code flow edges from first until a block has no outgoing Code flow, is Start, or
        // was already visited, so cycles end.
        void Walk(ProgramNode? first)
        {
            var current=first;
            while(current!=null && current.Function!=0 && visited.Add(current.Id))
            {
                ordered.Add(current);
                // If a block has several Code flow edges, the one earliest in Edges is followed.
                var edge=Edges.Where(e=>e.FromId==current.Id && e.Kind==EdgeKind.Next).OrderBy(e=>Edges.IndexOf(e)).FirstOrDefault();
                current=edge==null?null:Find(edge.ToId);
            }
        }
        if(startNode != null)
        {
            var firstEdge=Edges.Where(e=>e.FromId==startNode.Id && e.Kind==EdgeKind.Next).OrderBy(e=>Edges.IndexOf(e)).FirstOrDefault();
            Walk(firstEdge == null ? null : Find(firstEdge.ToId));
        }
        var remaining=Nodes.Where(n=>n.Function!=0 && !visited.Contains(n.Id)).ToList();
        // Unreached blocks are walked from the heads of their chains (no incoming Code flow from
        // another unreached block), ordered by old line number, then Y, then X.
        foreach(var node in remaining.Where(n=>!Edges.Any(e=>e.Kind==EdgeKind.Next && e.ToId==n.Id && remaining.Any(r=>r.Id==e.FromId)))
            .OrderBy(n=>n.LineNumber).ThenBy(n=>n.Y).ThenBy(n=>n.X).ToList())
            Walk(node);
        // Anything still unvisited can only sit in a cycle with no head, so each cycle is broken
        // at its lowest-ordered block.
        foreach(var n in Nodes.Where(n=>n.Function!=0 && !visited.Contains(n.Id)).OrderBy(n=>n.LineNumber).ThenBy(n=>n.Y).ThenBy(n=>n.X).ToList()) Walk(n);
        int firstLine=ProgramStartLine;
        // Lines are numbered consecutively after the comment: with a two-line comment, the first
        // walked block gets 3.
        for(int i=0;i<ordered.Count;i++) ordered[i].LineNumber=firstLine+i;
    }
    void NormalizeParameterOrder()
    {
        foreach(var node in Nodes)
        {
            // Every block, Start included, is reset to the fixed order T, S, O, P, I, and any
            // earlier order is discarded.
            node.ParameterOrder??=new ObservableCollection<char>();
            node.ParameterOrder.Clear();
            foreach(var key in new[]{'T','S','O','P','I'})
                node.ParameterOrder.Add(key);
        }
    }
    void BuildSemanticEdges()
    {
        foreach(var edge in Edges)
        {
            // Labels are rebuilt from the kind alone, so any other label text is overwritten and
            // every other kind is left blank.
            edge.Label=edge.Kind switch
            {
                EdgeKind.Jump=>"Jump",
                EdgeKind.Return=>"Return",
                _=>""
            };
        }
    }
    /// <summary>
    /// Returns the first allowed kind this block has not used yet: a function 2 block whose Code
    /// flow is taken gets Jump, and with both taken it gets null. End is refused every kind, so it
    /// always gets null.
    /// </summary>
    public EdgeKind? GetNextAvailableConnectionKind(ProgramNode node)
    {
        foreach(var kind in GetAllowedConnectionKinds(node))
            if(CanStartConnection(node,kind,out _))
                return kind;
        return null;
    }
    public IEnumerable<EdgeKind> GetAllowedConnectionKinds(ProgramNode node)
    {
        yield return EdgeKind.Next;
        if(node.Function==2)
            yield return EdgeKind.Jump;
        if(node.Function==13)
        {
            yield return EdgeKind.Return;
            yield return EdgeKind.Jump;
        }
    }
    /// <summary>
    /// Renumber runs first so the target line numbers written below match the current edges.
    /// </summary>
    void CompileConnectionsToFirmware()
    {
        Renumber();
        // A snapshot is iterated, and edges with a missing endpoint or ending at Start are
        // skipped.
        foreach(var edge in Edges.ToList())
        {
            var from=Find(edge.FromId);
            var to=Find(edge.ToId);
            if(from==null || to==null || to.Function==0)
                continue;
            if(from.Function==2 && edge.Kind==EdgeKind.Jump && from.TargetMode==FlowTargetMode.Line)
            {
                from.SetParameter('S',to.LineNumber.ToString());
                edge.Label="Jump";
            }
            if(from.Function==13 && edge.Kind==EdgeKind.Jump && from.TargetMode==FlowTargetMode.Line)
            {
                // A function 13 Jump writes T=2 and the target line into S, which
                // BuildControlFlowEdges reads back on import.
                from.SetParameter('T',"2");
                from.SetParameter('S',to.LineNumber.ToString());
                edge.Label="Jump";
            }
            // A Return writes T=0; if a block has both a Return and a Jump edge, whichever comes
            // later in Edges sets T last.
            if(from.Function==13 && edge.Kind==EdgeKind.Return)
            {
                from.SetParameter('T',"0");
                edge.Label="Return";
            }
        }
        BuildSemanticEdges();
    }
    void Validate()
    {
        // Renumbering first means issues are reported against current line numbers; the validator
        // receives copies of the collections.
        Renumber();
        ValidationIssues.Clear();
        foreach(var i in ProgramValidator.Validate(
            Nodes.Where(n => n.Function != 0).OrderBy(n => n.LineNumber).ToList(),
            Nodes.ToList(),
            Edges.ToList()))
            ValidationIssues.Add(i);
        if(ValidationIssues.Count==0)
        {
            ValidationSummary="✓ Validation passed — no issues found.";
            Status="Validation passed";
        }
        else
        {
            ValidationSummary=$"{ValidationIssues.Count} issue(s) found.";
            Status=$"Validation: {ValidationIssues.Count} issue(s)";
        }
    }
    public void SelectCodeLine(int line)
    {
        UpdateCodeLineInfo(line);
        // The info line is clamped to the text, but the block lookup uses the requested line as
        // given.
        var node=Nodes.FirstOrDefault(n=>n.LineNumber==line);
        if(node!=null)SelectedNode=node;
    }

    void RefreshCodeLineNumbers()
    {
        _ = Math.Max(1,(_codeText ?? "").Replace("\r\n","\n").Split('\n').Length);
    }
    void UpdateCodeLineInfo(int line)
    {
        var count=Math.Max(1,(_codeText ?? "").Replace("\r\n","\n").Split('\n').Length);
        line=Math.Clamp(line,1,count);
        var node=Nodes.FirstOrDefault(n=>n.LineNumber==line);
        CodeLineInfo=node==null ? $"Line {line} of {count}" : $"Line {line} of {count} · F{node.Function} {node.Title}";
    }
    /// <summary>
    /// The order of these values is the order SetUserValues receives them in.
    /// </summary>
    double[] GetSimulationUserValues()
        => [SimulationA,SimulationB,SimulationC,SimulationD,SimulationE,
            SimulationG,SimulationH,SimulationJ,SimulationK,SimulationL,
            SimulationM,SimulationN];
    void ResetSimulation()
    {
        // Pausing first stops the timer from stepping the old simulator during the rebuild.
        PauseSimulation();
        Renumber();
        SimulationLog.Clear();
        // The simulator gets list copies after renumbering, so blocks or connections added or
        // removed later are not seen until the next reset.
        _simulator=new ProgramSimulationService(Nodes.ToList(),Edges.ToList()) { DataString=SimulationData };
        _simulator.SetUserValues(GetSimulationUserValues());
        var reset = _simulator.Reset();
        ActiveSimulationNode = reset.ActiveNode;
        SimulationState=_simulator.StateSummary();
        SimulationLog.Add(reset.Message);
        if(ActiveSimulationNode!=null)SelectedNode=ActiveSimulationNode;
        Status="Simulation reset";
    }
    void StepSimulation()
    {
        // The first step without a simulator resets first; the second check covers a simulator
        // that is still missing.
        if(_simulator==null) ResetSimulation();
        if(_simulator==null)return;
        // Data and user values are pushed before every step, so edits made while running apply on
        // the next tick.
        _simulator.DataString=SimulationData;
        _simulator.SetUserValues(GetSimulationUserValues());
        var result = _simulator.Step();
        // A finished run clears the highlight and stops the timer below.
        ActiveSimulationNode = result.Finished ? null : _simulator.Current;
        SimulationState=_simulator.StateSummary();
        SimulationLog.Add(result.Message);
        if(result.ActiveNode!=null) SelectedNode=result.ActiveNode;
        if(result.Finished) PauseSimulation();
        Status=result.Message;
    }
    void RunSimulation()
    {
        // The simulator is rebuilt only when there is none or its Current is null; otherwise Run
        // continues from the current block.
        if(_simulator==null || _simulator.Current==null) ResetSimulation();
        SimulationRunning=true;
        _simulationTimer.Start();
        Status="Simulation running";
    }
    void PauseSimulation()
    {
        _simulationTimer.Stop();SimulationRunning=false;
    }
    void DeleteSelected()
    {
        // A selected connection takes priority over a selected block and is the only thing
        // deleted.
        if(SelectedEdge!=null){Edges.Remove(SelectedEdge);SelectedEdge=null;Status="Connection deleted";return;}
        if(SelectedNode==null)return;
        var id=SelectedNode.Id;
        // Every edge touching the block is removed before the block itself, and then lines are
        // renumbered.
        foreach(var e in Edges.Where(e=>e.FromId==id||e.ToId==id).ToList())Edges.Remove(e);
        Nodes.Remove(SelectedNode);SelectedNode=null;Renumber();Status="Block deleted";
    }
    void SaveProject()
    {
        var dialog=new SaveFileDialog{Filter="SmartCode project (*.smartcode)|*.smartcode|JSON (*.json)|*.json"};
        // Cancelling the dialog saves nothing.
        if(dialog.ShowDialog()!=true)return;
        DocumentService.Save(dialog.FileName,new DesignerDocument()
        {
            ProgramComment=ProgramComment,
            Nodes=Nodes,
            Edges=Edges,
            FlowDirection=FlowDirection
        });
        Status="Project saved";
    }
    void OpenProject()
    {
        var dialog=new OpenFileDialog{Filter="SmartCode project (*.smartcode;*.json)|*.smartcode;*.json"};
        if(dialog.ShowDialog()!=true)return;
        var loaded=DocumentService.Load(dialog.FileName);
        Nodes.Clear();Edges.Clear();
        ProgramComment=loaded.ProgramComment ?? "";
        foreach(var node in loaded.Nodes)
        {
            // Null lists from the file are replaced with empty ones before EnsureParameters runs.
            node.Parameters??=[];node.ParameterOrder??=[];
            node.EnsureParameters();
            // For files older than version 5, a function 2 or 13 block whose S is non-blank and
            // not a number gets TargetMode Value, so S is not read as a line number.
            if(loaded.Version<5 && (node.Function==2 || node.Function==13) &&
                !string.IsNullOrWhiteSpace(node.Get('S')) && !int.TryParse(node.Get('S'),out _))
                node.TargetMode=FlowTargetMode.Value;
            Nodes.Add(node);
        }
        foreach(var edge in loaded.Edges)
        {
            edge.Waypoints??=[];
            // Compare/F16 yes-no lines are no longer valid ordinary flow
            // connections. F16 activates subprogram I and then continues
            // through Code flow.
            if(edge.Kind is EdgeKind.True or EdgeKind.False) continue;
            Edges.Add(edge);
        }
        // The field is set directly, not through the setter, so AutoLayout does not run and the
        // saved block positions are kept.
        _flowDirection=loaded.FlowDirection;Raise(nameof(FlowDirection));Renumber();BuildSemanticEdges();SelectedNode=Nodes.FirstOrDefault();
        Status="Project opened with program comments, block parameters, and line routing restored";
    }
    void OpenCode()
    {
        var d=new OpenFileDialog{Filter="SmartSampler program (*.txt;*.prg;*.csv)|*.txt;*.prg;*.csv|All files (*.*)|*.*"};
        // Cancelling leaves the text unchanged; a chosen file is read and imported at once.
        if(d.ShowDialog()==true){CodeText=File.ReadAllText(d.FileName);ImportCode();}
    }
    void SaveCode()
    {
        // Exporting first means the saved file reflects the diagram, replacing any hand edits in
        // the code text.
        ExportCode();
        var d=new SaveFileDialog{Filter="SmartSampler program (*.txt)|*.txt|Program file (*.prg)|*.prg"};
        // Line endings are written as LF only.
        if(d.ShowDialog()==true){File.WriteAllText(d.FileName,CodeText.Replace("\r\n","\n"));Status="Firmware program saved";}
    }
}
