/*
 * Key-value setting row whose string Name is the primary key.
 */
using System.ComponentModel.DataAnnotations;

namespace CryptoApp.Services.DataObjects;
public class DbUserData
{
    [Key]
    public string Name { get; set; }
    public string Value { get; set; }
}
