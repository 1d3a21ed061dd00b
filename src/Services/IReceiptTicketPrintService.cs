/*
 * Gift-card slip printing: a sale, a redemption with the redeemed amount, and a test print, each
 * reporting a bool result.
 */
using System.Windows;
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

public interface IReceiptTicketPrintService
{
    Task<bool> PrintGiftSaleAsync(GiftCard card, string soldBy);
    Task<bool> PrintGiftRedeemAsync(GiftCard card, decimal redeemed, string soldBy);
    Task<bool> PrintTestAsync();
}
