/*
 * Builds an editable tree of form fields from a JSON field definition. Each node reads kind,
 * required, allowNull and defaultValue, and object properties become child nodes. A node gets an
 * UnsupportedReason when its kind, its keys, its children or its array item definition are not
 * ones the editor handles. Default values are applied only after that check, so array items are
 * created only for supported definitions. Array nodes grow and shrink through two commands limited
 * by MaxItems, and ReadValue turns the tree back into plain values.
 */
using System.Text.Json;
namespace Cyrilia.WhatsApp.Desktop.ViewModels;
public sealed class TemplateInputField:System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Cloned copy of the definition so it outlives the caller's JsonDocument; MaxItems and AddItem
    /// read "maxItems" and "items" from it later.
    /// </summary>
    private readonly JsonElement _definition;
    private bool _include; private string _text = "";
    public System.Collections.ObjectModel.ObservableCollection<TemplateInputField> Children { get; } = [];
    public TemplateInputField(string name,JsonElement definition)
    {
        _definition=definition.Clone(); Name=name;
        // A missing or non-string kind becomes "Unknown", which the supported-kind check below
        // then rejects.
        Kind=definition.TryGetProperty("kind",out var k)&&k.ValueKind==JsonValueKind.String?k.GetString()!:"Unknown";
        Required=definition.TryGetProperty("required",out var r)&&r.ValueKind==JsonValueKind.True;
        // A field starts included when it is required or has a defaultValue, even a null one.
        Include = Required || definition.TryGetProperty("defaultValue", out _);
        if (definition.TryGetProperty("defaultValue", out var d))
        {
            IsNull = d.ValueKind == JsonValueKind.Null;
            Text = d.ValueKind == JsonValueKind.String
                ? d.GetString()!
                : d.GetRawText();
            if (Kind == "Boolean" && d.ValueKind is JsonValueKind.True
                or JsonValueKind.False)
                BooleanValue = d.GetBoolean();
        }
        AllowNull=definition.TryGetProperty("allowNull",out var nullable)&&nullable.ValueKind==JsonValueKind.True;
        if(Kind=="Object" && definition.TryGetProperty("properties",out var props)&&props.ValueKind==JsonValueKind.Object)
            foreach(var p in props.EnumerateObject())Children.Add(new(p.Name,p.Value));
        else if(Kind=="Object")UnsupportedReason=$"الحقل {Name}: تعريف الكائن غير صالح.";
        if (Kind == "Array")
        {
            if (!definition.TryGetProperty("items", out var items) ||
                items.ValueKind != JsonValueKind.Object)
            {
                UnsupportedReason =
                    $"الحقل {Name}: تعريف عناصر القائمة غير صالح.";
            }
        }
            if (Kind is not("String" or "Number" or"Date"or"Boolean"or"Object"or"Array"))UnsupportedReason=$"الحقل {Name}: نوع {Kind} غير مدعوم في المحرر اليدوي حاليًا؛ لن يُحذف أو يُرسل جزئيًا.";
        // Any key outside this set marks the field unsupported and replaces an earlier reason; for
        // example, a "pattern" key triggers it.
        if(definition.EnumerateObject().Any(x=>x.Name is not("kind" or "required"or"maxItems"or"allowNull"or"maxLength"or"defaultValue"or"minimum"or"maximum"or"items"or"properties")))
            UnsupportedReason=$"الحقل {Name}: قيود مخطط غير مدعومة؛ لا يمكن إرسال القالب.";
        // One unsupported child is enough to mark this field, so the reason spreads up to the
        // root.
        if(Children.Any(x=>x.UnsupportedReason is not null))UnsupportedReason=$"الحقل {Name}: يحتوي حقولًا غير مدعومة.";
        if (Kind == "Array" && UnsupportedReason is null)
        {
            // A probe item, built only to check the item definition and never added to Children.
            var item = new TemplateInputField(
                "عنصر",
                definition.GetProperty("items"));
            if (item.UnsupportedReason is not null)
            {
                UnsupportedReason =
                    $"الحقل {Name}: نوع أو قيود العناصر غير مدعومة.";
            }
        }
            // Defaults are applied last so object children already exist to match by name, and
            // array expansion can be skipped when the field is unsupported.
            if (definition.TryGetProperty("defaultValue", out var defaultValue))
            ApplyValue(defaultValue);
        AddItemCommand = new(() =>
        {
            AddItem();
            return Task.CompletedTask;
        }, () => IsArray && Children.Count < MaxItems);
        RemoveLastItemCommand = new(() =>
        {
            if (Children.Count > 0)
                Children.RemoveAt(Children.Count - 1);
            RefreshCommands();
            return Task.CompletedTask;
        }, () => IsArray && Children.Count > 0);
    }
    public AsyncRelayCommand AddItemCommand { get; }
    public AsyncRelayCommand RemoveLastItemCommand { get; }
    public bool IsArray => Kind == "Array";
    /// <summary>
    /// maxItems is used only if it fits an Int32 and is capped at 1000: 5 gives 5, 5000 gives 1000,
    /// and a missing value or 2.5 gives 1000.
    /// </summary>
    public int MaxItems => _definition.TryGetProperty("maxItems", out var m)
        && m.TryGetInt32(out var i)
            ? Math.Min(1000, i)
            : 1000;
    public void AddItem()
    {
        if (!IsArray || UnsupportedReason is not null || Children.Count >= MaxItems)return;
        // New items are named by position and included at once.
        Children.Add(new($"عنصر {Children.Count + 1}",
            _definition.GetProperty("items")){Include=true});
        RefreshCommands();
    }
    private void RefreshCommands()
    {
        // The null-conditional calls let this run before the constructor has assigned the
        // commands.
        AddItemCommand?.RaiseCanExecuteChanged();
        RemoveLastItemCommand?.RaiseCanExecuteChanged();
    }
    private void ApplyValue(JsonElement value)
    {
        // Any applied value, null included, marks the field as included; a null value stops here
        // and leaves text and children as they are.
        Include=true; IsNull=value.ValueKind==JsonValueKind.Null;
        if(IsNull)return;
        if (Kind == "Object" && value.ValueKind == JsonValueKind.Object)
        {
            foreach (var child in Children)
                if (value.TryGetProperty(child.Name, out var v))
                    child.ApplyValue(v);
            // A key in the default object that matches no child marks the field unsupported.
            if (value.EnumerateObject().Any(x =>
                !Children.Any(child => child.Name == x.Name)))
                UnsupportedReason =
                    $"الحقل {Name}: القيمة الافتراضية تحتوي حقولًا غير معروفة.";
        }
        else if (Kind == "Array" && value.ValueKind == JsonValueKind.Array
            && UnsupportedReason is null)
            foreach (var item in value.EnumerateArray())
            {
                var child = new TemplateInputField(
                    $"عنصر {Children.Count + 1}",
                    _definition.GetProperty("items"));
                child.ApplyValue(item);
                Children.Add(child);
            }
        else { Text = value.ValueKind == JsonValueKind.String ? value.GetString()! : value.GetRawText(); if (Kind=="Boolean" && value.ValueKind is JsonValueKind.True or JsonValueKind.False) BooleanValue=value.GetBoolean(); }
    }
    public string Name { get; }
    public string Kind { get; }
    public bool Required { get; }
    public bool AllowNull { get; }
    public bool IsNull { get; set; }
    public bool IsBoolean => Kind == "Boolean";
    public bool IsScalarText => Kind is "String"or"Date"or"Number";
    public bool BooleanValue { get; set; }
    public string Hint => Name + " (" + Kind + ")" + (Required ? " — مطلوب" : " — اختياري") + (Kind == "Date"?" yyyy-MM-dd":Kind=="Number"?" 123.45":"");
    public string? UnsupportedReason { get; private set; }
    public bool Include { get => _include; set { _include=value; PropertyChanged?.Invoke(this,new(nameof(Include))); } }
    public string Text { get => _text; set { _text=value??""; PropertyChanged?.Invoke(this,new(nameof(Text))); } }
    public object? ReadValue()
    {
        if (IsNull)
        {
            // A null value is returned only when allowNull was true in the definition.
            if (!AllowNull) throw new InvalidOperationException();
            return null;
        }
        // An object keeps only its included children, while an array returns every child whatever
        // its Include flag.
        return Kind switch
        {
            "String" or"Date"=>Text,
            "Number"=>ReadExactNumber(),
            "Boolean"=>BooleanValue,
            "Object"=>Children.Where(x=>x.Include).ToDictionary(x=>x.Name,x=>x.ReadValue()),
            "Array"=>Children.Select(x=>x.ReadValue()).ToArray(),
            _=>throw new InvalidOperationException()
        };
    }
    private JsonElement ReadExactNumber()
    {
        // Text is parsed as JSON so the number keeps its exact form, such as 123.45 rather than a
        // double. Quoted text like "5" parses as a string and raises FormatException.
        using var document=JsonDocument.Parse(Text);
        if(document.RootElement.ValueKind!=JsonValueKind.Number)throw new FormatException();
        // Clone is needed because the document is disposed when the method returns.
        return document.RootElement.Clone();
    }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
