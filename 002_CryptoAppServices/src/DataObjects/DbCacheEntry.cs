/*
 * One stored cache item: a string key, a string value and an expiration time.
 */
using System.ComponentModel.DataAnnotations;
using System;

namespace CryptoApp.Services.DataObjects;
public class DbCacheEntry
{
    [Key]
    public int Id { get; set; }
    public string Key { get; set; }
    public string Value { get; set; }
    public DateTime Expiration { get; set; }
}
