/*
 * Groups several independent helpers: a window-procedure subclass that runs registered callbacks
 * for message 522, an array-backed last-in-first-out stack with version-checked enumeration, a
 * wrapper around RuntimeHelpers.InitializeArray, a 10-byte-key cipher over 4-byte blocks, a
 * four-int value type, and two ValueBase variants holding an enum and an sbyte. The subclass must
 * be installed on a non-zero handle before its procedure receives messages, and Uninstall puts the
 * saved procedure back. The stack increments a version counter on each change so enumerators can
 * detect modification. The ValueBase variants convert from other values by switching on their
 * ValueKind and reading them through the matching subtype accessor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

/// <summary>
/// Lifecycle is Install, then any number of messages, then Uninstall. Listeners can be added or
/// removed at any time, including from other threads.
/// </summary>
internal sealed class WindowSubclass {
    System.IntPtr windowHandle = System.IntPtr.Zero;
    /// <summary>
    /// Kept in a field so the delegate stays reachable for the garbage collector while native code
    /// holds the function pointer made from it.
    /// </summary>
    ct windowProcDelegate;
    /// <summary>
    /// Pointer returned when the new procedure was set. Uninstall restores it, and WindowProc
    /// forwards messages other than 522 to it.
    /// </summary>
    System.IntPtr originalWindowProc;
    /// <summary>
    /// Starts true, Install sets it false and Uninstall sets it true again, so true means this
    /// object has no procedure installed.
    /// </summary>
    bool isActive = true;
    /// <summary>
    /// Multicast delegate, replaced as a whole by the compare-exchange loops below rather than
    /// changed in place.
    /// </summary>
    System.Action mouseWheelListeners;
    public WindowSubclass() {
    }
    internal bool IsActive() {
        return this.isActive;
    }
    void SetActive(bool x) {
        this.isActive = x;
    }
    /// <summary>
    /// A zero handle is ignored and leaves every field unchanged.
    /// </summary>
    internal void Install(System.IntPtr x) {
        if (x != System.IntPtr.Zero) {
            this.windowHandle = x;
            this.windowProcDelegate = new ct(this.WindowProc);

            System.IntPtr procPointer = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(this.windowProcDelegate);
            // Pointer size picks gg in 4-byte processes and gh otherwise. Both get the handle,
            // index -4 and the new pointer, and their return value is saved as the original
            // procedure.
            if (System.IntPtr.Size == 4) {
                this.originalWindowProc = NativeMethods.gg(this.windowHandle, -4, procPointer);
            } else {
                this.originalWindowProc = NativeMethods.gh(this.windowHandle, -4, procPointer);
            }
            SetActive(false);
        }
    }
    internal void Uninstall() {
        // Does nothing when no handle is recorded, so a second call is a no-op because the handle
        // is cleared below.
        if (this.windowHandle != System.IntPtr.Zero) {
            if (System.IntPtr.Size == 4) {
                NativeMethods.gg(this.windowHandle, -4, this.originalWindowProc);
            } else {
                NativeMethods.gh(this.windowHandle, -4, this.originalWindowProc);
            }
            this.windowHandle = System.IntPtr.Zero;
            SetActive(true);
        }
    }
    internal void AddListener(System.Action x) {
        System.Action y = this.mouseWheelListeners;
        System.Action x_2;
        // Lock-free update: combine against the value just read and publish only if the field
        // still holds that value. Otherwise retry with the value another thread wrote, so no
        // concurrent addition is lost.
        do {
            x_2 = y;
            System.Action value = (System.Action)System.Delegate.Combine(x_2, x);
            y = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.mouseWheelListeners, value, x_2);
        } while (y != x_2);
    }
    internal void RemoveListener(System.Action x) {
        System.Action y = this.mouseWheelListeners;
        System.Action x_2;
        do {
            x_2 = y;
            // Delegate.Remove drops the last matching entry of the invocation list. Removing an
            // absent delegate leaves the list as it was, and removing the only one leaves null.
            System.Action value = (System.Action)System.Delegate.Remove(x_2, x);
            y = System.Threading.Interlocked.CompareExchange<System.Action>(ref this.mouseWheelListeners, value, x_2);
        } while (y != x_2);
    }
    /// <summary>
    /// For message 522 the result comes from the four-argument gg call, made before the listeners
    /// run. Every other message goes through the delegate built from the saved original pointer.
    /// </summary>
    System.IntPtr WindowProc(System.IntPtr x, int y, System.IntPtr z, System.IntPtr w) {
        bool flag = y == 522;
        System.IntPtr result;
        if (flag) {
            System.IntPtr callResult = NativeMethods.gg(x, y, z, w);
            // Read into a local so a concurrent RemoveListener cannot turn the field null between
            // the check and the call.
            System.Action listeners = this.mouseWheelListeners;
            if (listeners != null) {
                listeners();
            }
            result = callResult;
        } else {
            // The delegate for the original pointer is rebuilt with GetDelegateForFunctionPointer
            // on each forwarded message.
            result = NativeMethods.gg((ct)System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer(this.originalWindowProc, typeof(ct)), x, y, z, w);
        }
        return result;
    }
}

/// <summary>
/// Items sit in gz from bottom at index 0 to top at index ha-1, and ha is the count. Push, Pop,
/// Clear and a shrinking TrimExcess increment the version hb, which enumerators compare against,
/// while Peek and Contains leave it alone. hc is the lazily created ICollection.SyncRoot.
/// </summary>
internal sealed class LifoStack<T0> : System.Collections.Generic.IEnumerable<T0>, System.Collections.IEnumerable, System.Collections.ICollection {
    T0[] gz = cy<T0>.ahf;
    int ha = 0;
    int hb;
    object hc;
    public LifoStack() {
        this.gz = cy<T0>.ahf;
        this.ha = 0;
        this.hb = 0;
    }
    /// <summary>
    /// A negative capacity throws. Zero is accepted, and the first Push then grows the array to 4.
    /// </summary>
    public LifoStack(int x) {
        if (x < 0) {
            throw new System.ArgumentOutOfRangeException();
        }
        this.gz = new T0[x];
        this.ha = 0;
        this.hb = 0;
    }

    /// <summary>
    /// A null source throws. An ICollection is copied in its own order, so its last element becomes
    /// the top: [a, b, c] gives Peek() == c. Other sequences are pushed one by one with the same
    /// result, except that the version then counts each push.
    /// </summary>
    public LifoStack(System.Collections.Generic.IEnumerable<T0> x) {
        if (x == null) {
            throw new System.ArgumentNullException();
        }
        System.Collections.Generic.ICollection<T0> collection = x as System.Collections.Generic.ICollection<T0>;
        if (collection != null) {
            int count = collection.Count;
            this.gz = new T0[count];
            collection.CopyTo(this.gz, 0);
            this.ha = count;
            return;
        }
        this.ha = 0;
        this.gz = new T0[4];
        using (System.Collections.Generic.IEnumerator<T0> enumerator = x.GetEnumerator()) {
            while (enumerator.MoveNext()) {
                this.Push(enumerator.Current);
            }
        }
    }
    public int Count {
        get {
            return this.ha;
        }
    }
    bool System.Collections.ICollection.IsSynchronized {
        get {
            return false;
        }
    }
    object System.Collections.ICollection.SyncRoot {
        get {
            // Created on first request. The compare-exchange ensures concurrent first callers all
            // get the same object, since only one value is ever stored.
            bool flag = this.hc == null;
            if (flag) {
                object value = new object();
                System.Threading.Interlocked.CompareExchange(ref this.hc, value, null);
            }
            return this.hc;
        }
    }
    public void Clear() {
        // Only the used slots are cleared so the array releases those references. The version bump
        // invalidates open enumerators.
        System.Array.Clear(this.gz, 0, this.ha);
        this.ha = 0;
        this.hb++;
    }
    public bool Contains(T0 x) {
        int num = this.ha;
        System.Collections.Generic.EqualityComparer<T0> @default = System.Collections.Generic.EqualityComparer<T0>.Default;
        // Scans from the top down. A null argument matches only a null slot, and non-null slots
        // are compared with EqualityComparer<T0>.Default.
        while (num-- > 0) {
            bool flag = x == null;
            if (flag) {
                bool flag2 = this.gz[num] == null;
                if (flag2) {
                    return true;
                }
            } else {
                bool flag3 = this.gz[num] != null && @default.Equals(this.gz[num], x);
                if (flag3) {
                    return true;
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Writes the items top first, starting at x[y]. After pushing 1, 2, 3, a copy into a length-5
    /// array at y = 1 gives [_, 3, 2, 1, _].
    /// </summary>
    public void CopyToReversed(T0[] x, int y) {
        bool flag = x == null;
        if (flag) {
            throw new System.ArgumentNullException(StringDecryptor.ky(-48581696));
        }
        // y equal to x.Length is accepted, and it only passes the next check when the stack is
        // empty.
        bool flag2 = y < 0 || y > x.Length;
        if (flag2) {
            throw new System.ArgumentOutOfRangeException(StringDecryptor.ky(-48581633), StringDecryptor.ky(-48581654));
        }
        bool flag3 = x.Length - y < this.ha;
        if (flag3) {
            throw new System.ArgumentException(StringDecryptor.ky(-48581832));
        }
        System.Array.Copy(this.gz, 0, x, y, this.ha);
        System.Array.Reverse(x, y, this.ha);
    }
    /// <summary>
    /// Same top-first order as CopyToReversed, but for an untyped array. It requires rank 1 and a
    /// zero lower bound, and an element type mismatch is rethrown as ArgumentException.
    /// </summary>
    void System.Collections.ICollection.CopyTo(System.Array x, int y) {
        if (x == null) {
            throw new System.ArgumentNullException();
        }
        bool flag = x.Rank != 1;
        if (flag) {
            throw new System.ArgumentException();
        }
        bool flag2 = x.GetLowerBound(0) != 0;
        if (flag2) {
            throw new System.ArgumentException();
        }
        bool flag3 = y < 0 || y > x.Length;
        if (flag3) {
            throw new System.ArgumentOutOfRangeException();
        }
        bool flag4 = x.Length - y < this.ha;
        if (flag4) {
            throw new System.ArgumentException();
        }
        try {
            System.Array.Copy(this.gz, 0, x, y, this.ha);
            System.Array.Reverse(x, y, this.ha);
        } catch (System.ArrayTypeMismatchException) {
            throw new System.ArgumentException();
        }
    }

    /// <summary>
    /// Returns the struct enumerator directly, which avoids boxing in foreach. The two interface
    /// versions below box it.
    /// </summary>
    public LifoStack<T0>.StackEnumerator GetStackEnumerator() {
        return new LifoStack<T0>.StackEnumerator(this);
    }
    System.Collections.Generic.IEnumerator<T0> System.Collections.Generic.IEnumerable<T0>.GetEnumerator() {
        return new LifoStack<T0>.StackEnumerator(this);
    }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
        return new LifoStack<T0>.StackEnumerator(this);
    }
    public void TrimExcess() {
        // Shrinks only when fewer than 90% of the slots are used. For length 10 the threshold is
        // 9, so a count of 8 shrinks to an 8-slot array, a count of 9 keeps all 10, and an empty
        // stack gets a zero-length array.
        int num = (int)((double)this.gz.Length * 0.9);
        bool flag = this.ha < num;
        if (flag) {
            T0[] array = new T0[this.ha];
            System.Array.Copy(this.gz, 0, array, 0, this.ha);
            this.gz = array;
            this.hb++;
        }
    }
    public T0 Peek() {
        bool flag = this.ha == 0;
        if (flag) {
            throw new System.InvalidOperationException();
        }
        return this.gz[this.ha - 1];
    }
    public T0 Pop() {
        bool flag = this.ha == 0;
        if (flag) {
            throw new System.InvalidOperationException();
        }
        // The version is bumped before the item is read. The vacated slot is reset to default so
        // the stack stops referencing the popped item.
        this.hb++;
        T0[] array = this.gz;
        int num = this.ha - 1;
        this.ha = num;
        T0 result = array[num];
        this.gz[this.ha] = default(T0);
        return result;
    }
    public void Push(T0 x) {
        bool flag = this.ha == this.gz.Length;
        if (flag) {
            // Capacity goes from 0 to 4, then doubles: 4, 8, 16. Only the ha used items are
            // copied.
            T0[] array = new T0[this.gz.Length == 0 ? 4 : (2 * this.gz.Length)];
            System.Array.Copy(this.gz, 0, array, 0, this.ha);
            this.gz = array;
        }
        int num = this.ha;
        this.ha = num + 1;
        this.gz[num] = x;
        this.hb++;
    }
    /// <summary>
    /// Returns a new array with the top item at index 0, the same order that enumeration yields.
    /// </summary>
    public T0[] ToArray() {
        T0[] array = new T0[this.ha];
        for (int i = 0; i < this.ha; i++) {
            array[i] = this.gz[this.ha - i - 1];
        }
        return array;
    }
    /// <summary>
    /// hn is -2 before the first MoveNext, -1 after the end or Dispose, and otherwise the index of
    /// the current item. ho is the stack version captured at creation, and hp caches the current
    /// item.
    /// </summary>
    public struct StackEnumerator : System.Collections.Generic.IEnumerator<T0>, System.IDisposable, System.Collections.IEnumerator {
        LifoStack<T0> hm;
        int hn;
        int ho;
        T0 hp;
        internal StackEnumerator(LifoStack<T0> x) {
            this.hm = x;
            this.ho = this.hm.hb;
            this.hn = -2;
            this.hp = default(T0);
        }

        public void Dispose() {
            this.hn = -1;
        }

        public bool MoveNext() {

            bool result;
            // Any change to the stack since the enumerator was created makes every later MoveNext
            // throw, even one after enumeration has ended.
            if (this.ho != this.hm.hb) {
                throw new System.InvalidOperationException(StringDecryptor.ky(-48581672));
            }
            if (this.hn == -2) {
                // The first call starts at the top. On an empty stack hn becomes -1, so this call
                // and all later ones return false.
                this.hn = this.hm.ha - 1;
                bool flag = this.hn >= 0;
                if (flag) {
                    this.hp = this.hm.gz[this.hn];
                }
                result = flag;
            } else if (this.hn == -1) {
                result = false;
            } else {
                // Moves one slot toward the bottom. Passing index 0 leaves hn at -1 and clears the
                // cached item, so later calls take the -1 branch.
                bool flag2 = --this.hn >= 0;
                if (flag2) {
                    this.hp = this.hm.gz[this.hn];
                } else {
                    this.hp = default(T0);
                }
                result = flag2;
            }
            return result;
        }
        /// <summary>
        /// Throws before the first MoveNext and after the end. Otherwise it returns the cached
        /// item, even if the stack slot has since changed.
        /// </summary>
        public T0 Current {
            get {
                bool flag = this.hn == -2;
                if (flag) {
                    throw new System.InvalidOperationException();
                }
                bool flag2 = this.hn == -1;
                if (flag2) {
                    throw new System.InvalidOperationException();
                }
                return this.hp;
            }
        }
        object System.Collections.IEnumerator.Current {
            get {
                bool flag = this.hn == -2;
                if (flag) {
                    throw new System.InvalidOperationException();
                }
                bool flag2 = this.hn == -1;
                if (flag2) {
                    throw new System.InvalidOperationException();
                }
                return this.hp;
            }
        }
        /// <summary>
        /// Refuses to reset after the stack has changed. Otherwise it returns to the not-started
        /// state, so the next MoveNext begins at the top again.
        /// </summary>
        void System.Collections.IEnumerator.Reset() {
            bool flag = this.ho != this.hm.hb;
            if (flag) {
                throw new System.InvalidOperationException();
            }
            this.hn = -2;
            this.hp = default(T0);
        }
    }
}
internal static class ArrayInitializer {
    public static void InitializeArrayFromHandle(System.Array x, System.RuntimeFieldHandle y) {
        bool flag = cn.agl();
        if (flag) {
            System.Reflection.FieldInfo fieldFromHandle = System.Reflection.FieldInfo.GetFieldFromHandle(y);
            int metadataToken = fieldFromHandle.MetadataToken;
        }
        // Copies the static data blob of the field behind y into x. The handle must refer to a
        // field with initial data whose size suits the array.
        System.Runtime.CompilerServices.RuntimeHelpers.InitializeArray(x, y);
    }
}
/// <summary>
/// The 10-byte key is kept by reference. Each 4-byte block is transformed on its own with 24 keyed
/// steps over two 16-bit halves.
/// </summary>
internal sealed class XteaCipher {
    /// <summary>
    /// Substitution table indexed by a byte value, so it needs at least 256 entries.
    /// </summary>
    static byte[] ht;
    readonly byte[] hs;
    public XteaCipher(byte[] x) {
        bool flag = x == null;
        if (flag) {
            throw new System.ArgumentNullException(StringDecryptor.ky(-48581967));
        }
        // The key must be exactly 10 bytes. The array is stored without copying, so later changes
        // by the caller affect encryption.
        bool flag2 = x.Length != 10;
        if (flag2) {
            throw new System.ArgumentException(StringDecryptor.ky(-48581972));
        }
        this.hs = x;
    }
    public byte[] Encrypt(byte[] x) {
        return this.Process(x, true);
    }
    public byte[] Decrypt(byte[] x) {
        return this.Process(x, false);
    }

    /// <summary>
    /// The integer is written as one big-endian 4-byte block, transformed, and read back. For
    /// example, 0x01020304 becomes {1, 2, 3, 4} before processing.
    /// </summary>
    public uint EncryptUInt32(uint x) {
        return XteaCipher.ToUInt32(this.Encrypt(XteaCipher.ToBytes(x)));
    }
    public uint DecryptUInt32(uint x) {
        return XteaCipher.ToUInt32(this.Decrypt(XteaCipher.ToBytes(x)));
    }
    public int EncryptInt32(int x) {
        return XteaCipher.ToInt32(this.Encrypt(XteaCipher.ToBytes(x)));
    }
    public int DecryptInt32(int x) {
        return XteaCipher.ToInt32(this.Decrypt(XteaCipher.ToBytes(x)));
    }
    static byte[] ToBytes(uint x) {
        return new byte[]
        {
            (byte)(x >> 24),
            (byte)(x >> 16),
            (byte)(x >> 8),
            (byte)x
        };
    }
    static uint ToUInt32(byte[] x) {
        // Reassembles a big-endian value from the first four bytes. For example, {0xFF, 0, 0, 1}
        // gives 0xFF000001.
        return (uint)((int)x[0] << 24 | (int)x[1] << 16 | (int)x[2] << 8 | (int)x[3]);
    }
    static byte[] ToBytes(int x) {
        return new byte[]
        {
            (byte)(x >> 24),
            (byte)(x >> 16),
            (byte)(x >> 8),
            (byte)x
        };
    }
    static int ToInt32(byte[] x) {
        // Same as ToUInt32, but bit 31 of the result becomes the sign, so {0xFF, 0xFF, 0xFF, 0xFF}
        // gives -1.
        return (int)x[0] << 24 | (int)x[1] << 16 | (int)x[2] << 8 | (int)x[3];
    }
    /// <summary>
    /// Splits z into a high and a low byte and runs four table lookups, each XORed with key byte
    /// (4*y + i) mod 10, before combining the last two bytes. For y = 2 the key indices are 8, 9,
    /// 0, 1, so the 10-byte key wraps around.
    /// </summary>
    static ushort Permute(byte[] x, int y, ushort z) {
        byte b = (byte)(z >> 8 & 255);
        byte b2 = (byte)(z & 255);
        byte b3 = (byte)(ht[(int)(b2 ^ x[4 * y % 10])] ^ b);
        byte b4 = (byte)(ht[(int)(b3 ^ x[(4 * y + 1) % 10])] ^ b2);
        byte b5 = (byte)(ht[(int)(b4 ^ x[(4 * y + 2) % 10])] ^ b3);
        byte b6 = (byte)(ht[(int)(b5 ^ x[(4 * y + 3) % 10])] ^ b4);
        return (ushort)(((int)b5 << 8) + b6);
    }
    /// <summary>
    /// Input length must be a multiple of 4. An empty array returns an empty array, and the input
    /// itself is never modified.
    /// </summary>
    byte[] Process(byte[] x, bool y) {
        bool flag = x == null;
        if (flag) {
            throw new System.ArgumentNullException(StringDecryptor.ky(-48581926));
        }
        int num = x.Length;
        bool flag2 = num % 4 != 0;
        if (flag2) {
            throw new System.ArgumentOutOfRangeException(StringDecryptor.ky(-48581935), StringDecryptor.ky(-48581940));
        }
        byte[] hs = this.hs;
        byte[] array = new byte[num];
        for (int num2 = 0; num2 < num; num2 += 4) {
            XteaCipher.ProcessBlock(hs, x, num2, array, num2, y);
        }
        return array;
    }
    /// <summary>
    /// Encryption walks the step counter 0 to 23 and decryption walks 23 down to 0. That is 12
    /// iterations of two steps each, and the counter is also XORed into each step's mask.
    /// </summary>
    static void ProcessBlock(byte[] x, byte[] y, int z, byte[] w, int u, bool v) {
        int num;
        int num2;
        if (v) {
            num = 1;
            num2 = 0;
        } else {
            num = -1;
            num2 = 23;
        }
        // Bytes 0-1 form num3 and bytes 2-3 form num4, both big-endian.
        ushort num3 = (ushort)(((int)y[z] << 8) + (int)y[z + 1]);
        ushort num4 = (ushort)(((int)y[z + 2] << 8) + (int)y[z + 3]);
        for (int i = 0; i < 12; i++) {
            // Each step changes one half using only the other half, so a step is undone by
            // repeating it with the same counter value.
            num4 ^= (ushort)((int)XteaCipher.Permute(x, num2, num3) ^ num2);
            num2 += num;
            num3 ^= (ushort)((int)XteaCipher.Permute(x, num2, num4) ^ num2);
            num2 += num;
        }
        // The halves are written swapped. Decryption then first redoes counter 23 on the half that
        // encryption changed last, undoing the steps in reverse so the original order comes back.
        w[u] = (byte)(num4 >> 8);
        w[u + 1] = (byte)(num4 & 255);
        w[u + 2] = (byte)(num3 >> 8);
        w[u + 3] = (byte)(num3 & 255);
    }
}
/// <summary>
/// Plain mutable grouping of four ints, with no validation.
/// </summary>
internal struct IntQuad {
    public int First;
    public int Second;
    public int Third;
    public int Fourth;
    public IntQuad(int x, int y, int z, int w) {
        this.First = x;
        this.Second = y;
        this.Third = z;
        this.Fourth = w;
    }
}
/// <summary>
/// Holds a boxed enum and reports ValueKind 22. Its enum type is fixed by the first value, and
/// other values are converted into that type.
/// </summary>
internal sealed class EnumVariant : ValueBase {
    System.Enum il;
    public EnumVariant(System.Enum x) {
        // A null argument is replaced by Placeholder.Value, so il is never null and GetType() is
        // always usable.
        this.il = x ?? (System.Enum)Placeholder.Value;
    }
    public System.Enum GetEnumValue() {
        return this.il;
    }
    public void SetEnumValue(System.Enum x) {
        bool flag = x == null;
        if (flag) {
            throw new System.ArgumentException();
        }
        this.il = x;
    }
    public override object BoxedValue {
        get {
            return this.GetEnumValue();
        }
        set {
            // Parses value.ToString() against the current enum type, so names and numeric strings
            // are accepted. A name Enum.Parse does not recognise throws, and the stored enum type
            // never changes.
            this.SetEnumValue((System.Enum)System.Enum.Parse(this.GetEnumValue().GetType(), value.ToString()));
        }
    }
    public override int ValueKind {
        get {
            return 22;
        }
    }
    public override ValueBase CopyFrom(ValueBase x) {
        // vv is copied before the conversion, so it has already changed when an unsupported kind
        // throws.
        this.vv(x.vv());
        int num = x.ValueKind;
        switch (num) {
            case 2: {
                // Enum.ToObject turns the numeric value into the current enum type. Numbers
                // without a named member are still stored.
                this.SetEnumValue((System.Enum)System.Enum.ToObject(this.il.GetType(), ((cx)x).ahe()));
                return this;
            }
            case 3:
            case 6:
            case 9:
            case 12: {
                // These kinds, and any kind not listed, throw ArgumentOutOfRangeException.
                throw new System.ArgumentOutOfRangeException();
            }
            case 4: {
                this.SetEnumValue((System.Enum)System.Enum.ToObject(this.il.GetType(), ((SByteValue)x).AsSByte()));
                return this;
            }
            case 5: {
                this.SetEnumValue((System.Enum)System.Enum.ToObject(this.il.GetType(), ((ValueSource)x).wq()));
                return this;
            }
            case 7: {
                this.SetEnumValue((System.Enum)System.Enum.ToObject(this.il.GetType(), ((g)x).gl()));
                return this;
            }
            case 8: {
                this.SetEnumValue((System.Enum)System.Enum.ToObject(this.il.GetType(), ((ep)x).amk()));
                return this;
            }
            case 10: {
                this.SetEnumValue((System.Enum)System.Enum.ToObject(this.il.GetType(), ((bu)x).vx()));
                return this;
            }
            case 11: {
                this.SetEnumValue((System.Enum)System.Enum.ToObject(this.il.GetType(), ((cf)x).wo()));
                return this;
            }
            case 13: {
                this.SetEnumValue((System.Enum)System.Enum.ToObject(this.il.GetType(), ((eb)x).akf()));
                return this;
            }
            case 20: {
                this.SetEnumValue((System.Enum)System.Enum.ToObject(this.il.GetType(), ((ax)x).lj()));
                return this;
            }
            case 22: {
                // The same enum type is assigned as is. A different enum type is converted by its
                // numeric value into this variant's type.
                System.Type type = this.il.GetType();
                System.Enum enumValue = ((EnumVariant)x).GetEnumValue();
                bool flag = enumValue.GetType() == type;
                if (flag) {
                    this.SetEnumValue(enumValue);
                } else {
                    this.SetEnumValue((System.Enum)System.Enum.ToObject(type, enumValue));
                }
                return this;
            }
        }
        throw new System.ArgumentOutOfRangeException();
    }
    public override ValueBase Clone() {
        // The clone shares the boxed enum, which is immutable, and copies vv.
        EnumVariant copy = new EnumVariant(this.il);
        copy.vv(this.vv());
        return copy;
    }
    private enum Placeholder : int {
        Value = 0,
    }
}
/// <summary>
/// Holds one sbyte and reports ValueKind 4.
/// </summary>
internal sealed class SByteValue : ValueBase {
    sbyte io;
    public sbyte AsSByte() {
        return this.io;
    }
    public void SetSByte(sbyte x) {
        this.io = x;
    }
    public override object BoxedValue {
        get {
            return this.AsSByte();
        }
        set {
            // Listed numeric types use explicit casts, which wrap or truncate in an unchecked
            // context: int 300 gives 44 and double -1.9 gives -1. Anything else goes to
            // Convert.ToSByte, which parses strings and throws OverflowException when out of
            // range.
            object x = value;
            bool flag = x is byte;
            if (flag) {
                this.SetSByte((sbyte)((byte)x));
            } else {
                bool flag2 = x is short;
                if (flag2) {
                    this.SetSByte((sbyte)((short)x));
                } else {
                    bool flag3 = x is int;
                    if (flag3) {
                        this.SetSByte((sbyte)((int)x));
                    } else {
                        bool flag4 = x is long;
                        if (flag4) {
                            this.SetSByte((sbyte)((long)x));
                        } else {
                            bool flag5 = x is ushort;
                            if (flag5) {
                                this.SetSByte((sbyte)((ushort)x));
                            } else {
                                bool flag6 = x is uint;
                                if (flag6) {
                                    this.SetSByte((sbyte)((uint)x));
                                } else {
                                    bool flag7 = x is ulong;
                                    if (flag7) {
                                        this.SetSByte((sbyte)((ulong)x));
                                    } else {
                                        bool flag8 = x is float;
                                        if (flag8) {
                                            this.SetSByte((sbyte)((float)x));
                                        } else {
                                            bool flag9 = x is double;
                                            if (flag9) {
                                                this.SetSByte((sbyte)((double)x));
                                            } else {
                                                this.SetSByte(System.Convert.ToSByte(x));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
    public override int ValueKind {
        get {
            return 4;
        }
    }
    public override ValueBase CopyFrom(ValueBase x) {
        // vv is copied first, before any conversion can throw.
        this.vv(x.vv());
        switch (x.ValueKind) {
            case 2: {
                // Most kinds narrow with a cast and wrap silently. Kinds 5, 19 and 22 go through
                // Convert.ToSByte and throw on values outside -128..127.
                this.SetSByte((sbyte)((cx)x).ahe());
                return this;
            }

            case 3:
            case 6:
            case 9:
            case 14:
            case 16:
            case 17:
            case 18: {
                // These kinds, and any kind not listed, throw ArgumentOutOfRangeException.
                throw new System.ArgumentOutOfRangeException();
            }
            case 4: {
                this.SetSByte(((SByteValue)x).AsSByte());
                return this;
            }
            case 5: {
                this.SetSByte(System.Convert.ToSByte(((ValueSource)x).wq()));
                return this;
            }
            case 7: {
                this.SetSByte((sbyte)((g)x).gl());
                return this;
            }
            case 8: {
                this.SetSByte((sbyte)((ep)x).amk());
                return this;
            }
            case 10: {
                this.SetSByte((sbyte)((bu)x).vx());
                return this;
            }
            case 11: {
                this.SetSByte((sbyte)((cf)x).wo());
                return this;
            }
            case 12: {
                this.SetSByte((sbyte)((aq)x).ko());
                return this;
            }
            case 13: {
                this.SetSByte((sbyte)((eb)x).akf());
                return this;
            }
            case 15: {
                // The value is cast to int first, then to sbyte, which keeps its low 8 bits when
                // unchecked.
                this.SetSByte((sbyte)(int)((eq)x).amm());
                return this;
            }
            case 19: {
                this.SetSByte(System.Convert.ToSByte(((eo)x).ami()));
                return this;
            }
            case 20: {
                this.SetSByte((sbyte)((ax)x).lj());
                return this;
            }
            case 21: {
                this.SetSByte((sbyte)((cv)x).ahc());
                return this;
            }
            case 22: {
                this.SetSByte(System.Convert.ToSByte(((EnumVariant)x).GetEnumValue()));
                return this;
            }
        }
        throw new System.ArgumentOutOfRangeException();
    }
    /// <summary>
    /// Copies the stored value and vv into a new instance, so later changes to either one leave the
    /// other unchanged.
    /// </summary>
    public override ValueBase Clone() {
        SByteValue copy = new SByteValue();
        copy.SetSByte(this.io);
        copy.vv(this.vv());
        return copy;
    }
}
