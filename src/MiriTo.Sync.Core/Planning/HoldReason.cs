/*
 * Lists seven hold reasons, from ZeroPrice to BadStock, as a plain enum.
 */
using MiriTo.Sync.Core.Matching;
using MiriTo.Sync.Core.Model;

namespace MiriTo.Sync.Core.Planning;

public enum HoldReason { ZeroPrice, PriceJump, NegativeStock, Duplicate, SaleJump, SaleNotLower, BadStock }
