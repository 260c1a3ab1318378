namespace SmartCodeDesigner.Models;

public enum EdgeKind { Next, True, False, Jump, Return, Custom }

/// <summary>
/// Auto comes first, so a new line's sides default to it and are chosen when it is drawn.
/// </summary>
public enum ConnectorSide { Auto, Left, Top, Right, Bottom }

public enum DiagramFlowDirection { TopToBottom }

public enum ParameterEditorKind { Value, Choice }

/// <summary>
/// Line is the connected-block mode under the name the view model uses: a jump to the line of the
/// block at the end of the Jump line.
/// </summary>
public enum FlowTargetMode { ConnectedBlock, Value, Line = ConnectedBlock }
