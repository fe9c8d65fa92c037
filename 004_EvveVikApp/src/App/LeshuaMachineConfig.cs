/*
 * Carries a merchant ID and trade key together as one immutable, value-compared record.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace EvveVik.App;
internal sealed record LeshuaMachineConfig(string MerchantId, string TradeKey);
