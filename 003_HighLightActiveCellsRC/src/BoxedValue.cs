/// <summary>
/// Wraps a boxed value-type instance, or null, and exposes it through the ValueBase contract. The
/// constructor, WriteValue and the Value setter all reject any non-null reference-type argument
/// with ArgumentException. Kind returns 0, and CopyFrom uses that number to recognise another
/// instance of this class. When both sides hold compatible structs, CopyFrom copies the source's
/// fields into the existing box instead of replacing it. Clone builds a new wrapper around the same
/// boxed reference and carries the vv state across.
/// </summary>
internal sealed class BoxedValue : ValueBase
{
    private object boxed;

    public BoxedValue(object value)
    {
        if (value != null && !(value is System.ValueType))
        {
            throw new System.ArgumentException();
        }
        this.boxed = value;
    }

    public object ReadValue()
    {
        return this.boxed;
    }

    public void WriteValue(object value)
    {
        if (ReferenceEquals(value, null) == false && !(value is System.ValueType))
        {
            throw new System.ArgumentException();
        }
        this.boxed = value;
    }

    public override object Value
    {
        get
        {
            return this.ReadValue();
        }
        set
        {
            this.WriteValue(value);
        }
    }

    public override int Kind
    {
        get
        {
            return 0;
        }
    }

    /// <summary>
    /// Copies other's vv state first, then picks how to copy the payload from other.Kind: 0 for
    /// another BoxedValue, 5 for a ValueSource, and other.Value for any other kind. Returns this so
    /// calls can be chained.
    /// </summary>
    public override ValueBase CopyFrom(ValueBase other)
    {
        this.vv(other.vv());
        object source;
        System.Type type;
        switch (other.Kind)
        {
            case 0:
                // A null current value has no box to update in place, so it is simply replaced
                // with the source value.
                if (this.ReadValue() != null)
                {
                    source = ((BoxedValue)other).ReadValue();
                    type = ReadValue().GetType();
                    // Field copying is used only when the current value is a non-primitive,
                    // non-enum struct and the source's type can be assigned to it. For example, a
                    // boxed int 3 receiving 5 is primitive, so WriteValue(5) replaces it.
                    if (source != null && (!type.IsPrimitive && !type.IsEnum && type.IsAssignableFrom(source.GetType())))
                    {
                        foreach (System.Reflection.FieldInfo fi in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.FlattenHierarchy | System.Reflection.BindingFlags.GetField | System.Reflection.BindingFlags.SetField))
                        {
                            // ReadValue returns the same box each time, so SetValue changes that
                            // box in place and anyone holding the reference sees the new fields.
                            fi.SetValue(ReadValue(), fi.GetValue(source));
                        }
                    }
                    else
                    {
                        WriteValue(source);
                    }
                }
                else
                {
                    WriteValue(((BoxedValue)other).ReadValue());
                }
                break;
            case 5:
                WriteValue(((ValueSource)other).wq());
                break;
            default:
                WriteValue(other.Value);
                break;
        }
        return this;
    }

    public override ValueBase Clone()
    {
        // The clone gets the same boxed reference, not a fresh copy of the struct.
        BoxedValue clone = new BoxedValue(this.boxed);
        clone.vv(vv());
        return clone;
    }
}
