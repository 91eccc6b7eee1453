using System;
using System.Data;
using System.IO;
using System.Text;

namespace TalriVia.SqlYonetici
{
    /// <summary>
    /// .sqlpak içindeki tek bir veri girdisini (TasinabilirYedek.VeriYaz biçimi) satır satır okur;
    /// SqlBulkCopy.WriteToServer'a kaynak olarak verilir.
    /// </summary>
    internal sealed class PakVeriOkuyucu : IDataReader
    {
        private readonly BinaryReader _r;
        private readonly string[] _adlar;
        private object[] _satir;
        private bool _bitti;

        public PakVeriOkuyucu(Stream s)
        {
            _r = new BinaryReader(s, Encoding.UTF8, false);
            // The header is read at once, so FieldCount and GetName work before the first Read.
            if (_r.ReadInt32() != 0x31445041) throw new InvalidDataException("Geçersiz veri girdisi (APD1 işareti yok).");
            _adlar = new string[_r.ReadInt32()];
            for (int i = 0; i < _adlar.Length; i++) _adlar[i] = _r.ReadString();
            // An entry with no columns holds only its end byte.
            if (_adlar.Length == 0) { _r.ReadByte(); _bitti = true; }
        }

        public int FieldCount => _adlar.Length;

        public bool Read()
        {
            if (_bitti) return false;
            // Each row starts with byte 1; byte 0 ends the entry.
            if (_r.ReadByte() == 0) { _bitti = true; _satir = null; return false; }
            var satir = new object[_adlar.Length];
            for (int i = 0; i < satir.Length; i++) satir[i] = TasinabilirYedek.DegerOku(_r);
            _satir = satir;
            return true;
        }

        public string GetName(int i) => _adlar[i];

        public int GetOrdinal(string name)
        {
            for (int i = 0; i < _adlar.Length; i++)
                if (string.Equals(_adlar[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            throw new IndexOutOfRangeException(name);
        }

        public object GetValue(int i) => _satir[i];

        public int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, _satir.Length);
            Array.Copy(_satir, values, n);
            return n;
        }

        public bool IsDBNull(int i) => _satir[i] == DBNull.Value;

        public object this[int i] => GetValue(i);

        public object this[string name] => GetValue(GetOrdinal(name));

        // The type of a column is known only from the value in the current row; before any row,
        // or for a NULL, it is object.
        public Type GetFieldType(int i) => _satir == null || _satir[i] == DBNull.Value ? typeof(object) : _satir[i].GetType();

        public string GetDataTypeName(int i) => GetFieldType(i).Name;

        public int Depth => 0;

        public bool IsClosed { get; private set; }

        public int RecordsAffected => -1;

        public bool NextResult() => false;

        public void Close()
        {
            IsClosed = true;
            _r.Dispose();
        }

        public void Dispose() => Close();

        public DataTable GetSchemaTable() => throw new NotSupportedException();

        public bool GetBoolean(int i) => (bool)_satir[i];

        public byte GetByte(int i) => (byte)_satir[i];

        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) => throw new NotSupportedException();

        public char GetChar(int i) => (char)_satir[i];

        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) => throw new NotSupportedException();

        public IDataReader GetData(int i) => throw new NotSupportedException();

        public DateTime GetDateTime(int i) => (DateTime)_satir[i];

        public decimal GetDecimal(int i) => (decimal)_satir[i];

        public double GetDouble(int i) => (double)_satir[i];

        public float GetFloat(int i) => (float)_satir[i];

        public Guid GetGuid(int i) => (Guid)_satir[i];

        public short GetInt16(int i) => (short)_satir[i];

        public int GetInt32(int i) => (int)_satir[i];

        public long GetInt64(int i) => (long)_satir[i];

        public string GetString(int i) => (string)_satir[i];
    }
}
