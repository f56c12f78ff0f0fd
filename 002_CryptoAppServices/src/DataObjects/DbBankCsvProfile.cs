/*
 * Describes how to read one bank's CSV export. Config holds comma-separated column indexes, and
 * each column property parses one position of it. Each property returns -1 when Config is null or
 * empty.
 */
using System.ComponentModel.DataAnnotations;

namespace CryptoApp.Services.DataObjects;
public class DbBankCsvProfile
{
    [Key]
    public int Id { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Read as seven integers in this order: date, description, amount, category, notes, bank,
    /// currency. For example, "0,1,2,3,4,5,6" gives AmountColumn 2 and CurrencyColumn 6.
    /// </summary>
    public string Config { get; set; }
    public string Separator { get; set; }

    public int DateColumn
    {
        get
        {
            if (string.IsNullOrEmpty(Config))
                return -1;
            // Config is split again on every read. A non-numeric entry makes int.Parse throw, and
            // a Config with fewer entries than the index makes the array access throw.
            return int.Parse(Config.Split(',')[0]);
        }
    }
    public int DescriptionColumn
    {
        get
        {
            if (string.IsNullOrEmpty(Config))
                return -1;
            return int.Parse(Config.Split(',')[1]);
        }
    }
    public int AmountColumn
    {
        get
        {
            if (string.IsNullOrEmpty(Config))
                return -1;
            return int.Parse(Config.Split(',')[2]);
        }
    }
    public int CategoryColumn
    {
        get
        {
            if (string.IsNullOrEmpty(Config))
                return -1;
            return int.Parse(Config.Split(',')[3]);
        }
    }
    public int NotesColumn
    {
        get
        {
            if (string.IsNullOrEmpty(Config))
                return -1;
            return int.Parse(Config.Split(',')[4]);
        }
    }
    public int BankColumn
    {
        get
        {
            if (string.IsNullOrEmpty(Config))
                return -1;
            return int.Parse(Config.Split(',')[5]);
        }
    }
    public int CurrencyColumn
    {
        get
        {
            if (string.IsNullOrEmpty(Config))
                return -1;
            return int.Parse(Config.Split(',')[6]);
        }
    }
}
