using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Application.Templates;
namespace Cyrilia.WhatsApp.Desktop.ViewModels;
/// <summary>Schema-driven form model, with exact source values, family rules, and unsupported JSON Schema rule rejection.</summary>
public sealed partial class TemplateInputField : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private bool _isNull;
    public ObservableCollection<TemplateInputField> Children{get;}=new();
    private string _text="";
    private readonly JsonElement _definition;
    private bool _booleanValue;
    private bool _include;
    /// <summary>Initializes schema-driven state from the exact input definition.</summary>
    public TemplateInputField(string name,JsonElement definition){_definition=definition.Clone();Name=name;Kind=definition.TryGetProperty("kind",out var k)&&k.ValueKind==JsonValueKind.String?k.GetString()!:"Unknown";Required=definition.TryGetProperty("required",out var r)&&r.ValueKind is JsonValueKind.True;Include=Required||definition.TryGetProperty("defaultValue",out _);
        // A string default fills Text as is, and any other default fills it with its raw JSON
        // text. The checkbox takes the default only for a Boolean field with a true or false
        // default.
        if(definition.TryGetProperty("defaultValue",out var d)){IsNull=d.ValueKind is JsonValueKind.Null;Text=d.ValueKind==JsonValueKind.String?d.GetString()!:d.GetRawText();if(Kind=="Boolean"&&d.ValueKind is JsonValueKind.True or JsonValueKind.False){BooleanValue=d.GetBoolean();} }
        AllowNull=definition.TryGetProperty("allowNull",out var a)&&a.ValueKind is JsonValueKind.True;
        if(Kind=="Object"&&definition.TryGetProperty("properties",out var p)&&p.ValueKind==JsonValueKind.Object)
        {
            foreach(var child in p.EnumerateObject())
            {Children.Add(new TemplateInputField(child.Name,child.Value));}
        }
        else if(Kind=="Object"){UnsupportedReason=$"الحقل {Name}: تعريف الكائن غير صالح.";}
        if(Kind=="Array"&&(!definition.TryGetProperty("items",out var items)||items.ValueKind!=JsonValueKind.Object))
        {UnsupportedReason=$"الحقل {Name}: تعريف عناصر القائمة غير صالح.";}
        if(Kind is not ("String" or "Number" or "Date" or "Boolean" or "Object" or "Array"))
        {UnsupportedReason=$"الحقل {Name}: نوع {Kind} غير مدعوم في المحرر اليدوي حاليًا؛ لن يُحذف أو يُرسل جزئيًا.";}
         // Any definition key outside this list rejects the field. Each later check overwrites the
         // reason set by an earlier one, so only the last matching message is kept.
         if (definition.EnumerateObject().Any(x=>x.Name is not("kind"or"required"or"maxItems"or"allowNull"or"maxLength"or"defaultValue"or"minimum"or"maximum"or"items"or"properties"))){UnsupportedReason=$"الحقل {Name}: قيود مخطط غير مدعومة؛ لا يمكن إرسال القالب.";}
        // One unsupported child makes the whole object unsupported, at any depth.
        if(Children.Any(x=>x.UnsupportedReason is not null)){UnsupportedReason=$"الحقل {Name}: يحتوي حقولًا غير مدعومة.";}
        if(Kind=="Array"&&UnsupportedReason is null&&new TemplateInputField("عنصر",definition.GetProperty("items")).UnsupportedReason is not null){UnsupportedReason=$"الحقل {Name}: نوع أو قيود العناصر غير مدعومة.";}
        if(definition.TryGetProperty("defaultValue",out var defaultValue)){ApplyValue(defaultValue);}
        AddItemCommand=new AsyncRelayCommand(()=>{AddItem();return System.Threading.Tasks.Task.CompletedTask;},()=>IsArray&&Children.Count<MaxItems);
        // The count is checked again in case Execute runs without CanExecute. Refreshing
        // afterwards re-enables Add once the list is below MaxItems.
        RemoveLastItemCommand=new AsyncRelayCommand(()=>{if(Children.Count>0){Children.RemoveAt(Children.Count-1);}RefreshCommands();return System.Threading.Tasks.Task.CompletedTask;},()=>IsArray&&Children.Count>0);
    }
    /// <summary>Gets the add command for the underlying canonical dynamic list.</summary>
    public AsyncRelayCommand AddItemCommand{get;}
    /// <summary>Gets the remove command for the underlying canonical dynamic list.</summary>
    public AsyncRelayCommand RemoveLastItemCommand{get;}
    /// <summary>Gets whether this field is the open-ended dynamic list family.</summary>
    public bool IsArray=>Kind=="Array";
    /// <summary>
    /// The commands are assigned last in the constructor, so they are still null if this runs
    /// during the earlier steps.
    /// </summary>
    private void RefreshCommands(){AddItemCommand?.RaiseCanExecuteChanged();RemoveLastItemCommand?.RaiseCanExecuteChanged();}
    public string Name{get;}public string Kind{get;}
    /// <summary>Gets whether this field is required by the schema/operation.</summary>
    public bool Required{get;}
    /// <summary>Gets whether null, when admitted, is an explicit sendable value.</summary>
    public bool AllowNull{get;}
    /// <summary>Gets or sets whether this value is exactly JSON null (an explicit sendable value).</summary>
    public bool IsNull{get=>_isNull;set{_isNull=value;PropertyChanged?.Invoke(this,new(nameof(IsNull)));}}
    /// <summary>Gets whether this descriptor is boolean and should be edited as a checkbox.</summary>
    public bool IsBoolean=>Kind=="Boolean";
    /// <summary>Gets whether this scalar should be edited as plain text/number/date text.</summary>
    public bool IsScalarText=>Kind is "String" or "Date" or "Number";
    /// <summary>Gets or sets the checkbox value of the underlying schema-admitted boolean field.</summary>
    public bool BooleanValue{get=>_booleanValue;set{_booleanValue=value;PropertyChanged?.Invoke(this,new(nameof(BooleanValue)));}}
    /// <summary>
    /// For example, a required Number named "price" gives "price (Number) — مطلوب 123.45".
    /// </summary>
    public string Hint=>$"{Name} ({Kind})"+(Required?" — مطلوب":" — اختياري")+(Kind=="Date"?" yyyy-MM-dd":Kind=="Number"?" 123.45":"");
    /// <summary>Gets or sets the schema type/rule limitation message for this parameter.</summary>
    public string? UnsupportedReason{get;private set;}
    /// <summary>Gets or sets whether this optional descriptor is actually sent.</summary>
    public bool Include{get=>_include;set{_include=value;PropertyChanged?.Invoke(this,new(nameof(Include)));}}
    /// <summary>Gets or sets the user-entered value in its raw, unparsed form.</summary>
    public string Text{get=>_text;set{_text=value??"";PropertyChanged?.Invoke(this,new(nameof(Text)));}}
    /// <summary>Parses the editor value without mutation.</summary>
    public object? ReadValue(){
        // Null is returned only when allowNull is true. A null default sets IsNull regardless of
        // allowNull, so such a field throws here instead of sending null.
        if(IsNull){if(!AllowNull){throw new InvalidOperationException();}return null;}
        // Object values contain only included children, while array values contain every item.
        // Number keeps the exact text as a JsonElement, so "123.450" is not rounded through
        // double.
        return Kind switch{"String"or"Date"=>Text,"Number"=>ReadExactNumber(),"Boolean"=>BooleanValue,"Object"=>Children.Where(x=>x.Include).ToDictionary(x=>x.Name,x=>x.ReadValue()),"Array"=>Children.Select(x=>x.ReadValue()).ToArray(),_=>throw new InvalidOperationException()};}
    /// <summary>Parses the exact text into a JSON number; nonfinite or malformed values are rejected.</summary>
    private JsonElement ReadExactNumber(){using var doc=JsonDocument.Parse(Text);if(doc.RootElement.ValueKind!=JsonValueKind.Number){throw new FormatException();}return doc.RootElement.Clone();}
}
