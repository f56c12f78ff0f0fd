/*
 * One bank account movement with date, signed amount, free-text fields and an optional category
 * object. Id is the key.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CryptoApp.Services.DataObjects;
public class DbBankTransaction
{
    [Key]
    public int Id { get; set; }
    public DateTime Date { get; set; }
    public string Description { get; set; }
    public decimal Amount { get; set; }
    public string Notes { get; set; }
    public string Bank { get; set; }
    public string Currency { get; set; }
    public DbBankTransactionCategory Category { get; set; }

    /// <summary>
    /// NotMapped keeps State out of the database mapping, so it exists only in memory.
    /// </summary>
    [NotMapped]
    public string State { get; set; }
}
