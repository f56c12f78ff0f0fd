/*
 * Category that a bank transaction can reference, with a display name, icon, color and
 * description. Id is the key.
 */
using System.ComponentModel.DataAnnotations;

namespace CryptoApp.Services.DataObjects;
public class DbBankTransactionCategory
{
    [Key]
    public int Id { get; set; }
    public string Name { get; set; }
    public string Icon { get; set; }
    public string Color { get; set; }
    public string Description { get; set; }
}
