/*
 * Builds one self-invoking JavaScript string to be run in the game page, made of a JSON options
 * object, three message bridges and three embedded scripts. The three script resources are read
 * once, when the type is first used. Build turns a profile's sale and supply settings into
 * `options`, places the bridges before the scripts that call them, then runs the sale, NPC and
 * supply installers in that order and returns the sale snapshot. Each bridge talks to the host
 * through chrome.webview postMessage and pairs every request with a random id and a timeout.
 * IsGameOrigin applies the same https game-origin test that the built script applies to itself.
 */
using System.Text.Json;

namespace DravaLia;

internal static class AutoSaleScript
{
    /// <summary>
    /// These are static field initializers, so if any resource is missing, ReadSource throws during
    /// type initialization and every later use of this class fails with
    /// TypeInitializationException.
    /// </summary>
    private static readonly string Source = ReadSource("AutoSale.js");
    private static readonly string NpcSource = ReadSource("NpcTrip.js");
    private static readonly string SupplySource = ReadSource("AutoSupply.js");
    /// <summary>
    /// Installs only once per window, guarded by the global object. authorizeSupply never rejects:
    /// with no reply after 5 s it resolves {ok:false}, and a reply that arrives later is dropped
    /// because its id has already left `pending`.
    /// </summary>
    private const string SupplyBridge = """
    if (!window.__v073SupplyBridge) {
      const pending = new Map();
      window.chrome.webview.addEventListener('message', event => {
        const data=event.data;
        if(data?.type!=='v073-supply-permission-result')return;
        const entry=pending.get(data.id);if(!entry)return;
        pending.delete(data.id);clearTimeout(entry.timer);entry.resolve({ok:data.ok===true});
      });
      window.__v073SupplyBridge={authorizeSupply(){return new Promise(resolve=>{
        const id=crypto.randomUUID(),timer=setTimeout(()=>{pending.delete(id);resolve({ok:false});},5000);
        pending.set(id,{resolve,timer});window.chrome.webview.postMessage({type:'v073-supply-permission',id});
      });}};
    }
    """;

    /// <summary>
    /// A grant that arrives after its request timed out is found in `expired` and released at once,
    /// so the lease is not left held. A cancel event with a leaseId revokes that lease, and a grant
    /// that arrives later for it is released and reported as failed. A cancel event without a
    /// leaseId clears every active lease. The `expired` and `revoked` sets each keep at most 32
    /// ids, dropping the oldest first.
    /// </summary>
    private const string NpcBridge = """
    if (!window.__v073NpcBridge) {
      const pending = new Map(), active = new Set(), expired = new Set(), revoked = new Set();
      window.chrome.webview.addEventListener('message', event => {
        const data = event.data;
        if (data?.type !== 'v073-npc-trip-result') return;
        const entry = pending.get(data.id);
        if (!entry) {
          if (expired.delete(data.id) && data.ok && data.leaseId)
            window.chrome.webview.postMessage({type:'v073-npc-trip-release',id:crypto.randomUUID(),leaseId:data.leaseId});
          return;
        }
        pending.delete(data.id); clearTimeout(entry.timer);
        if (data.ok && data.leaseId && revoked.has(data.leaseId)) {
          window.chrome.webview.postMessage({type:'v073-npc-trip-release',id:crypto.randomUUID(),leaseId:data.leaseId});
          entry.resolve({ok:false,error:'Lượt tìm NPC đã bị hủy.'}); return;
        }
        if (data.ok && data.leaseId) active.add(data.leaseId);
        entry.resolve({ok:data.ok===true,id:data.leaseId,leaseId:data.leaseId,busy:data.busy===true,error:data.error});
      });
      window.addEventListener('v073-npc-trip-cancel', event => {
        const id = event.detail?.leaseId;
        if (id) {
          active.delete(id); revoked.add(id);
          if (revoked.size > 32) revoked.delete(revoked.values().next().value);
        } else active.clear();
      });
      window.__v073NpcBridge = {
        acquireTrip() {
          return new Promise(resolve => {
            const id = crypto.randomUUID();
            const timer = setTimeout(() => {
              pending.delete(id); expired.add(id);
              if (expired.size > 32) expired.delete(expired.values().next().value);
              resolve({ok:false,error:'Chưa nhận được quyền đi NPC.'});
            }, 7000);
            pending.set(id,{resolve,timer});
            window.chrome.webview.postMessage({type:'v073-npc-trip-acquire',id});
          });
        },
        validTrip(id) { return active.has(id) && document.visibilityState !== 'hidden'; },
        releaseTrip(id) {
          if (!id) return;
          active.delete(id);
          window.chrome.webview.postMessage({type:'v073-npc-trip-release',id:crypto.randomUUID(),leaseId:id});
        }
      };
    }
    """;
    /// <summary>
    /// Unlike the supply bridge, a 5 s timeout here rejects with an Error rather than resolving, so
    /// callers get an exception instead of ok:false.
    /// </summary>
    private const string SaleBridge = """
    if (!window.__v073SaleBridge) {
      const pending = new Map();
      window.chrome.webview.addEventListener('message', event => {
        const data = event.data;
        if (data?.type !== 'v073-sale-permission-result') return;
        const entry = pending.get(data.id);
        if (!entry) return;
        pending.delete(data.id); clearTimeout(entry.timer); entry.resolve({ok:data.ok === true, error:data.error});
      });
      window.__v073SaleBridge = { authorizeSale() {
        return new Promise((resolve, reject) => {
          const id = crypto.randomUUID();
          const timer = setTimeout(() => { pending.delete(id); reject(Error('Ứng dụng chưa trả lời quyền bán.')); }, 5000);
          pending.set(id, {resolve, timer});
          window.chrome.webview.postMessage({type:'v073-sale-permission', id});
        });
      }};
    }
    """;

    /// <summary>
    /// StreamReader detects encoding from a byte-order mark and otherwise uses UTF-8, and the whole
    /// resource comes back as one string.
    /// </summary>
    private static string ReadSource(string name)
    {
        // The resource name is namespace, "Scripts" and file, e.g. "DravaLia.Scripts.AutoSale.js".
        using var stream = typeof(AutoSaleScript).Assembly.GetManifestResourceStream(
            $"{typeof(AutoSaleScript).Namespace}.Scripts.{name}") ?? throw new InvalidOperationException("Thiếu mã Auto bán trong ứng dụng.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// TryCreate returns false for null or relative input. The host is compared case-insensitively,
    /// an explicit ":443" still passes, and any user info such as "user@" fails the check.
    /// </summary>
    internal static bool IsGameOrigin(string? source)
        => Uri.TryCreate(source, UriKind.Absolute, out var uri)
           && uri.Scheme == Uri.UriSchemeHttps
           && uri.Host.Equals("play.melririx.com", StringComparison.OrdinalIgnoreCase)
           && uri.Port == 443
           && string.IsNullOrEmpty(uri.UserInfo);

    internal static string Build(AccountProfile profile)
    {
        // freeSlots is clamped to 0..20, so a stored 25 becomes 20 and -3 becomes 0. Each potion
        // kind is bought only when both the master switch and that kind's flag are on. Health maps
        // to "equip" and mana to "magic".
        var options = JsonSerializer.Serialize(new
        {
            equipment = profile.AutoSellEquipment,
            protectedEquipment = profile.SellProtectedEquipment,
            ecoMode = profile.SaleEcoMode,
            autoFindNpc = profile.AutoFindSaleNpc,
            freeSlots = Math.Clamp(profile.SaleNpcFreeSlots, 0, 20),
            supply = new
            {
                // Loại cần mua thật sự luôn do bên đã chọn tự bật thuốc đó quyết định.
                equip = profile.Supply.NativeAutoPurchaseEnabled && profile.Supply.EnableHealthPurchase,
                magic = profile.Supply.NativeAutoPurchaseEnabled && profile.Supply.EnableManaPurchase,
                equipItemId = profile.Supply.HealthPotionItemId,
                magicItemId = profile.Supply.ManaPotionItemId,
                equipTarget = profile.Supply.HealthTargetCount,
                magicTarget = profile.Supply.ManaTargetCount,
                equipMaxPrice = profile.Supply.HealthMaxUnitPrice,
                magicMaxPrice = profile.Supply.ManaMaxUnitPrice,
                limit = profile.Supply.MaxSpendPerVisit,
                confirm = profile.Supply.RequireConfirmation
            }
        });
        // With three dollar signs, single and double braces in the JavaScript stay literal and
        // only {{{…}}} interpolates. The serialized JSON is a valid object literal. The script
        // returns null and installs nothing when it runs in a subframe or on any other origin.
        return $$$"""
(() => { if (window !== window.top || location.origin !== 'https://play.melririx.com') return null;
const options = {{{options}}};
{{{SaleBridge}}}
{{{SupplyBridge}}}
{{{NpcBridge}}}
{{{Source}}}
{{{NpcSource}}}
{{{SupplySource}}}
installSalePage(options); installNpcTrip(options); installSupplyPage(options); return window.__ylAutoSell.snapshot(); })()
""";
    }
}
