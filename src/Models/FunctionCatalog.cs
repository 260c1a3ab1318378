/*
 * Maps firmware function codes to FunctionDefinition entries that give each block's name,
 * category, help text, editable parameters and a summary lambda that turns a ProgramNode's
 * parameter strings into a one-line label. The table is built once and keyed by code. Get looks a
 * code up and falls back to a renamed copy of a generic template, while All returns the entries
 * sorted by code. Small factories build the parameter definitions, and private formatters shared
 * by the summary lambdas turn raw parameter strings into display text.
 */
using System.Linq;

namespace SmartCodeDesigner.Models
{
    public static class FunctionCatalog
    {
        /// <summary>
        /// Builds a free-value parameter that is, unless overridden, optional, unbounded and has
        /// omitZero set. The arguments are reordered here because the constructor takes omitZero
        /// before min and max.
        /// </summary>
        private static ParameterDefinition V(char key,string label,string hint="Enter a number or choose a named value.",bool required=false,int? min=null,int? max=null,bool omitZero=true)=>new(key,label,hint,required,omitZero,min,max,ParameterEditorKind.Value);
        /// <summary>
        /// Builds a choice parameter whose options pair a display name with the stored string
        /// value. Choices never carry min or max bounds and always set omitZero.
        /// </summary>
        private static ParameterDefinition C(char key,string label,bool required,params (string Name,string Value)[] options)=>new(key,label,"Choose a value.",required,true,null,null,ParameterEditorKind.Choice,options.Select(o=>new ParameterOption(o.Name,o.Value)).ToArray());
        private static ParameterDefinition P()=>V('P',"Program section","Assign this block to a subprogram.",false,1,254);

        public static FunctionDefinition Get(int code) =>
            Definitions.TryGetValue(code,out var d)
            ? d
            : Unknown with { Code=code, Name=$"Unknown F{code}" };

        /// <summary>
        /// Builds a new list sorted by code on each access, so the order doesn't depend on
        /// dictionary enumeration and changing the returned list leaves the table untouched.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<FunctionDefinition> All=>Definitions.Values.OrderBy(d=>d.Code).ToList();

        /// <summary>
        /// Keyed by Code through ToDictionary, so two entries with the same code would throw when
        /// the class is first initialised. Each entry passes code, name, category, description,
        /// parameters, a summary lambda (null for F4 and F12) and optionally an extra note. The
        /// summaries compare parameter strings such as "1" with the option values declared in the
        /// same entry, so a changed option value must also be changed in its lambda.
        /// </summary>
        private static readonly System.Collections.Generic.IReadOnlyDictionary<int,FunctionDefinition> Definitions=new FunctionDefinition[]
        {
            new(0,"Start","Flow","Visual entry point. It is not emitted as firmware code.",System.Array.Empty<ParameterDefinition>(),_=>"Program entry"),
            new(1,"End program","Flow","Stop the user-defined program and power down.",new[]{P()},_=>"Program end"),
            new(2,"Jump to line","Flow","Continue at the line stored in S.",new[]{V('S',"Jump target","Enter a number or choose a named value.",true,1),P()},n=>n.TargetMode==FlowTargetMode.Value?$"Jump to {ProgramNode.DisplayValue(n.Get('S'))}":"Jump to connected block"),
            new(3,"Delay","Timing","Wait for T seconds.",new[]{V('T',"Wait for","Enter seconds or choose a parameter/counter.",true,0),P()},n=>Duration("Wait",n.Get('T'))),
            new(4,"Wait for next alarm","Timing","Pause until the next configured sampler alarm.",new[]{V('T',"Optional alarm value","Enter a number or choose a named value."),P()},null),
            new(5,"Switch module","Hardware","Switch the connected module on/off.",new[]{C('S',"State",true,("On","1"),("Off","0")),V('T',"Wait after switching","Enter seconds or choose a parameter/counter."),P()},
               n=>$"{(n.Get('S')=="1"?"On":"Off")}{WaitSuffix(n)}"),
            new(6,"Switch sensors","Hardware","Switch all configured sensors on/off.",new[]{C('S',"State",true,("On","1"),("Off","0")),V('T',"Wait after switching","Enter seconds or choose a parameter/counter."),P()},
               n=>$"{(n.Get('S')=="1"?"On":"Off")}{WaitSuffix(n)}"),
            new(7,"Switch output","Hardware","Switch SmartSampler output X on/off.",new[]{V('O',"Output number","1–4, or another supported value.",true,1,4),C('S',"State",true,("On","1"),("Off","0")),V('T',"Wait after switching","Enter seconds or choose a parameter/counter."),C('I',"Signal Pin State",false,("Off","0"),("On","1")),P()},
               n=>$"Output {ProgramNode.DisplayValue(n.Get('O'))} · {(n.Get('S')=="1"?"On":"Off")}{WaitSuffix(n)}"),
            new(8,"Read sensors","Sensors","Read sensors for T seconds. S=1 discards the data. Optional I sets the send via telemetry interval.",new[]{V('T',"Read for","Enter seconds or choose a parameter/counter.",true,0),C('S',"Measurement",false,("Save measurement","0"),("Read and discard","1")),V('I',"Send via telemetry interval","Optional. Enter a frequency or choose a parameter/counter."),P()},
               n=>$"{(n.Get('S')=="1"?"Read and discard":"Save measurement")} · {Duration("",n.Get('T')).Trim()}{OptionalDetail(n,'I',"send interval")}"),
            new(9,"Send data","Telemetry","Send the last received sensor data.",new[]{V('T',"Optional wait","Enter a number or choose a named value."),V('S',"Telemetry prefix","Enter a number or choose a named value."),P()},
               n=>string.IsNullOrWhiteSpace(n.Get('S'))?"Send latest data":$"Prefix {ProgramNode.DisplayValue(n.Get('S'))}"),
            new(10,"Send custom value","Telemetry","Send formula result r with numeric prefix S and Message.",new[]{V('T',"Optional wait","Enter a number or choose a named value."),V('S',"Telemetry prefix","Enter a number or choose a named value.",true),P()},
               n=>string.IsNullOrWhiteSpace(n.Message)?"Send custom value":n.Message),
            new(11,"Send clean command","Sensors","Send the clean/wipe command and wait T seconds.",new[]{V('T',"Wait for cleaning","Enter seconds or choose a parameter/counter.",true,0),P()},n=>Duration("Clean",n.Get('T'))),
            new(12,"Set subprogram","Flow","Activate subprogram I.",new[]{V('I',"Subprogram to activate","Enter the P number to activate (1–254).",true,1,254),P()},null,"F12 activates subprogram I. Execution enters the first line carrying the matching P value and returns at F13 T0."),
            new(13,"End subprogram","Flow","End active subprogram. T: 0 return, 1 continue, 2 jump to S.",new[]{C('T',"After subprogram",true,("Return to caller","0"),("Continue with next block","1"),("Jump","2")),V('S',"Jump target","Enter a number or choose a named value."),P()},
               n=>n.Get('T')=="0"?"Return to caller":n.Get('T')=="1"?"Continue":n.Get('T')=="2"?(n.TargetMode==FlowTargetMode.Value?$"Jump to {ProgramNode.DisplayValue(n.Get('S'))}":"Jump to connected block"):"Choose return mode"),
            new(14,"Calculate formula","Data","Evaluate Formula using four selected fields from the last data string; result is r.",new[]{P()},n=>string.IsNullOrWhiteSpace(n.Formula)?"Configure formula":n.Formula),
            new(15,"Temporary storage","Data","Modify storage O (1..6 = U..Z). T: reset/increment/decrement/set.",new[]{C('T',"Operation",true,("Reset","0"),("Increment","1"),("Decrement","2"),("Set to value","3")),C('O',"Counter",true,("U (temp)","1"),("V (temp)","2"),("W (temp)","3"),("X (temp)","4"),("Y (temp)","5"),("Z (temp)","6")),V('S',"Value","Enter a number or choose a user-defined parameter, counter, or formula result."),P()},
               n=>$"{StorageName(n.Get('O'))} · {OperationName(n.Get('T'))}{(n.Get('T')=="3"?" "+ProgramNode.DisplayValue(n.Get('S')):"")}"),
            new(16,"Compare","Flow","Compare O with S using T. When true, activate subprogram I; continue through normal Code flow.",new[]{V('O',"Left value","Enter a number or choose a named value.",true),C('T',"Comparison",true,("=","0"),(">","1"),("<","2"),("≠","3"),("≥","4"),("≤","5")),V('S',"Right value","Enter a number or choose a named value.",true),V('I',"Subprogram when true","Enter the P number to activate (1–254).",true,1,254),P()},
               n=>$"{ProgramNode.DisplayValue(n.Get('O'))} {ProgramNode.CompareSymbol(n.Get('T'))} {ProgramNode.DisplayValue(n.Get('S'))} → P{n.Get('I')} if true",
               "F16 has only normal Code flow. When true, subprogram I becomes active. Only lines with the matching P value execute."),
            new(17,"Set pulse counter","Data","Modify pulse counter O. T: reset/increment/decrement/set.",new[]{C('T',"Operation",true,("Reset","0"),("Increment","1"),("Decrement","2"),("Set to value","3")),V('O',"Pulse counter","Pulse counter 1–8.",true,1,8),V('S',"Value","Enter a number or choose a named value."),P()},
               n=>$"Pulse counter {ProgramNode.DisplayValue(n.Get('O'))} · {OperationName(n.Get('T'))}"),
            new(18,"Flow control","Flow","Wait up to T seconds for pulse counter O to reach S, then continue through normal Code flow.",new[]{V('T',"Maximum time","Enter seconds or choose a parameter/counter.",true,0),V('O',"Pulse counter","Pulse counter 1–8.",true,1,8),V('S',"Target count","Enter a number or choose a named value.",true),P()},
               n=>$"Wait for pulse {ProgramNode.DisplayValue(n.Get('O'))} to reach {ProgramNode.DisplayValue(n.Get('S'))}"),
            new(19,"Copy user parameter","Data","Copy user parameter S (1..12) into temporary storage O (1..6).",new[]{C('S',"User-defined parameter",true,("A (user def)","1"),("B (user def)","2"),("C (user def)","3"),("D (user def)","4"),("E (user def)","5"),("G (user def)","6"),("H (user def)","7"),("J (user def)","8"),("K (user def)","9"),("L (user def)","10"),("M (user def)","11"),("N (user def)","12")),C('O',"Destination counter",true,("U (temp)","1"),("V (temp)","2"),("W (temp)","3"),("X (temp)","4"),("Y (temp)","5"),("Z (temp)","6")),P()},
               n=>$"{UserParameterName(n.Get('S'))} → {StorageName(n.Get('O'))}"),
            new(50,"AquaMate command","Modules","Command AquaMate module: S address, O output, I state.",ModuleParameters(false),ModuleDetail),
            new(51,"AutoSampler8 command","Modules","Command AutoSampler8 module.",ModuleParameters(true),ModuleDetail),
            new(52,"Multi-relay command","Modules","Command multiplexer/relay module: S address, O output, I state.",ModuleParameters(false),ModuleDetail)
        }.ToDictionary(x=>x.Code);

        /// <summary>
        /// Fallback template for codes missing from the table. Every field is an optional free
        /// value, including P, which here has no 1–254 bound, and no summary lambda is passed.
        /// </summary>
        private static readonly FunctionDefinition Unknown=new(0,"Unknown","Other","Unknown firmware function.",
            new[]{V('T',"Parameter T"),V('S',"Parameter S"),V('O',"Parameter O"),V('P',"Program section"),V('I',"Parameter I")});

        /// <summary>
        /// Shared by F50–F52. taskRequired only decides whether the task field T is mandatory, and
        /// only AutoSampler8 passes true.
        /// </summary>
        private static ParameterDefinition[] ModuleParameters(bool taskRequired=false)=>new[]
        {
            V('S',"Module address","1–16.",true,1,16),
            V('O',"Position/output","Enter a number or choose a named value.",true),
            C('I',"State",true,("Off","0"),("On","1"),("Invert","2")),
            V('T',"Task","Command number.",taskRequired),
            P()
        };
        private static string ModuleDetail(ProgramNode n)=>$"Address {ProgramNode.DisplayValue(n.Get('S'))} · position {ProgramNode.DisplayValue(n.Get('O'))} · {(n.Get('I')=="1"?"On":n.Get('I')=="2"?"Invert":"Off")}";
        private static string OptionalDetail(ProgramNode n,char key,string label)=>string.IsNullOrWhiteSpace(n.Get(key)) || n.Get(key)=="0"?"":$" · {label} {ProgramNode.DisplayValue(n.Get(key))}";
        /// <summary>
        /// Uses the same blank-or-"0" rule for T. A T of 10 appends " · wait " followed by T's
        /// display form and, because 10 is numeric, " s".
        /// </summary>
        private static string WaitSuffix(ProgramNode n)=>string.IsNullOrWhiteSpace(n.Get('T')) || n.Get('T')=="0" ? "" : $" · {Duration("wait",n.Get('T'))}";
        /// <summary>
        /// Adds the seconds unit only when the raw value parses as an invariant-culture number, so
        /// "2.5" gets " s" while a named value gets no unit. "1,5" also fails the parse, because
        /// NumberStyles.Float does not allow thousands separators.
        /// </summary>
        private static string Duration(string prefix,string value)
        {
            // A blank value yields only the prefix: Duration("Wait", "") is "Wait", and an empty
            // prefix gives an empty string.
            if(string.IsNullOrWhiteSpace(value))return prefix;
            var d=ProgramNode.DisplayValue(value);
            bool numeric=double.TryParse(value,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out _);
            // With an empty prefix the result starts directly with the value and has no leading
            // space, which is the form F8 asks for.
            return string.IsNullOrWhiteSpace(prefix)?$"{d}{(numeric?" s":"")}":$"{prefix} {d}{(numeric?" s":"")}";
        }
        /// <summary>
        /// Codes 1–6 name the temporary stores U to Z, matching the F15 and F19 choices. Other
        /// values fall back to DisplayValue.
        /// </summary>
        private static string StorageName(string value)=>value switch
        {
            "1"=>"U (temp)","2"=>"V (temp)","3"=>"W (temp)","4"=>"X (temp)","5"=>"Y (temp)","6"=>"Z (temp)",_=>ProgramNode.DisplayValue(value)
        };
        /// <summary>
        /// Codes 1–12 map to the letters A to N without F and I, mirroring the F19 choices.
        /// Unmatched values are returned unchanged rather than passed through DisplayValue.
        /// </summary>
        private static string UserParameterName(string value)=>value switch
        {
            "1"=>"A (user def)","2"=>"B (user def)","3"=>"C (user def)","4"=>"D (user def)","5"=>"E (user def)","6"=>"G (user def)","7"=>"H (user def)","8"=>"J (user def)","9"=>"K (user def)","10"=>"L (user def)","11"=>"M (user def)","12"=>"N (user def)",_=>value
        };
        /// <summary>
        /// Matches the F15 and F17 operation choices. An unset or unexpected T shows "Configure".
        /// </summary>
        private static string OperationName(string value)=>value switch
        {
            "0"=>"Reset","1"=>"Increment","2"=>"Decrement","3"=>"Set",_=>"Configure"
        };
    }
}
