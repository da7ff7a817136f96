/*
 * Records GPS fixes sent from a van driver's phone against the van's open day session, and turns
 * the stored fixes and the session's sales documents into a supervisor's map data. SavePointsAsync
 * finds the caller's van through GetMyVanAsync, filters and time-bounds the points, and inserts
 * them in one transaction. LoadVansAsync picks one session per van with SessionPick, then runs
 * separate queries for the two newest accurate fixes, sales, receipts and visited customers, and
 * merges them per session into a status string. GetTrackAsync reuses it for a single van, loads
 * the whole track, drops jumps, derives distance, stops and moving time, then attaches the
 * session's documents and customers. Every query goes through the SqlQuery member, which is
 * overwritten before each call, so queries run strictly one after another.
 */
using System.Data;
using Dapper;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.VanSaleModels;

namespace FiscalApp.Lib.Repositories.VanRepos;

// the driver's GPS app, and the supervisor view that answers "where is the van".
//
// A van with no ping for OfflineMinutes shows as Offline instead of at its last position.
public class VanTrackingRepository : MasterBase, IVanTrackingRepository
{
    // A phone left offline buffers an hour of pings and syncs them at once. Cap one
    // call so a single POST cannot load the table, and reject rows the client
    // timestamped outside the session rather than filing them under another day.
    private const int MaxPointsPerCall = 500;
    /// <summary>
    /// Fixes reporting a worse accuracy than this are excluded from both the monitor's last
    /// position and the track; a fix with null accuracy passes.
    /// </summary>
    private const double MaxAccuracyMetres = 150;
    private const double MovingSpeed = 1.5;      // m/s, ~5 km/h - walking pace counts as moving
    /// <summary>
    /// Compared with the minutes since the newest accepted fix, both sides in server UTC.
    /// </summary>
    private const int OfflineMinutes = 10;
    private const double StopRadiusMetres = 60;  // a car stopped at a customer wanders a few metres
    private const int StopMinMinutes = 5;        // shorter and it is a traffic light, not a customer
    private const double MaxPlausibleSpeed = 55;  // m/s, ~200 km/h; faster between two fixes is a GPS jump

    // Without a date: the van's open session, else its latest one. With a date: the
    // last session on that business date.
    private const string SessionPick = @"
CASE WHEN @Date IS NULL THEN COALESCE(
        (SELECT x.`Id` FROM `TblVanDaySession` x WHERE x.`VanId` = v.`Id` AND x.`Status` = 1 ORDER BY x.`Id` DESC LIMIT 1),
        (SELECT x.`Id` FROM `TblVanDaySession` x WHERE x.`VanId` = v.`Id` ORDER BY x.`BusinessDate` DESC, x.`Id` DESC LIMIT 1))
     ELSE (SELECT x.`Id` FROM `TblVanDaySession` x WHERE x.`VanId` = v.`Id` AND x.`BusinessDate` = @Date ORDER BY x.`Id` DESC LIMIT 1)
END";

    public VanTrackingRepository(ITenantContext tenantContext)
        : base(tenantContext)
    {
    }

    // The van driven by the signed-in user, with its open session if any. A user who
    // drives no van matches nothing, so nothing is recorded.
    private async Task<(int VanId, string VanName, int? SessionId, DateTime? OpenedAt)?> GetMyVanAsync()
    {
        // A missing user id becomes 0 and fails the check, so an unauthenticated call returns null
        // without querying.
        int userId = RequestIdentity.AuthenticatedUserId ?? 0;
        if (userId <= 0)
        {
            return null;
        }
        // The LEFT JOIN keeps a van that has no open session, giving null SessionId and OpenedAt;
        // if one user drives several active vans, the lowest Id wins.
        SqlQuery = @"
SELECT v.`Id`, v.`VanName`, s.`Id`, s.`OpenedAt`
FROM `TblVan` v
LEFT JOIN `TblVanDaySession` s ON s.`VanId` = v.`Id` AND s.`Status` = 1
WHERE v.`DriverUserId` = @UserId AND v.`IsActive` = 1
ORDER BY v.`Id`
LIMIT 1;";
        IEnumerable<(int VanId, string VanName, int? SessionId, DateTime? OpenedAt)> rows = await GetDataListAsync<(int VanId, string VanName, int? SessionId, DateTime? OpenedAt)>(SqlQuery, new
        {
            UserId = userId
        });
        // No matching van yields null, which callers treat as "nothing to record".
        return rows.Any() ? rows.First() : null;
    }

    public async Task<VanTrackingStatus> GetStatusAsync()
    {
        (int VanId, string VanName, int? SessionId, DateTime? OpenedAt)? van = await GetMyVanAsync();
        // With no van an empty status comes back; SessionOpen is true exactly when the van has an
        // open session.
        return van == null
            ? new VanTrackingStatus()
            : new VanTrackingStatus
            {
                VanId = van.Value.VanId,
                VanName = van.Value.VanName,
                SessionId = van.Value.SessionId,
                SessionOpen = van.Value.SessionId != null
            };
    }

    public async Task<VanTrackingStatus> SavePointsAsync(VanLocationPingRequest request)
    {
        VanTrackingStatus status = await GetStatusAsync();
        // A closed session, a null request or an empty point list returns the status untouched,
        // with Accepted left unset.
        if (!status.SessionOpen || request?.Points is not { Count: > 0 })
        {
            return status;
        }
        // Queried again because the status does not carry OpenedAt; the null-forgiving operator
        // relies on the first call having found a van.
        var van = (await GetMyVanAsync())!.Value;

        // A phone's clock can be off; the server clock bounds what is accepted.
        var now = DateTime.UtcNow;
        // Example: a session opened at 08:00 UTC accepts fixes from 07:55 up to five minutes past
        // the server's current time; without OpenedAt the lower bound is now minus five minutes.
        var earliest = (van.OpenedAt ?? now).AddMinutes(-5);
        // Take runs before the filters, so of 600 points only the first 500 are considered and
        // invalid ones among them lower the count further. An exact (0,0) is treated as no fix;
        // negative accuracy or speed and headings outside 0–360 become null rather than rejecting
        // the point. RecordedAtMs is read as Unix milliseconds.
        var rows = request.Points
            .Take(MaxPointsPerCall)
            .Where(p => p.Lat is >= -90 and <= 90 && p.Lng is >= -180 and <= 180
                        && !(p.Lat == 0 && p.Lng == 0))
            .Select(p => new
            {
                van.VanId,
                van.SessionId,
                UserId = RequestIdentity.AuthenticatedUserId,
                RecordedAt = DateTimeOffset.FromUnixTimeMilliseconds(p.RecordedAtMs).UtcDateTime,
                p.Lat,
                p.Lng,
                Accuracy = p.Accuracy is >= 0 ? p.Accuracy : null,
                Speed = p.Speed is >= 0 ? p.Speed : null,
                Heading = p.Heading is >= 0 and <= 360 ? p.Heading : null
            })
            .Where(p => p.RecordedAt >= earliest && p.RecordedAt <= now.AddMinutes(5))
            .ToList();
        // If every point was filtered out nothing is written and Accepted becomes 0.
        if (rows.Any())
        {
            SqlQuery = @"
INSERT INTO `TblVanLocation` (`VanId`, `VanDaySessionId`, `UserId`, `RecordedAt`, `Lat`, `Lng`, `Accuracy`, `Speed`, `Heading`)
VALUES (@VanId, @SessionId, @UserId, @RecordedAt, @Lat, @Lng, @Accuracy, @Speed, @Heading);";
            using IDbConnection cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using IDbTransaction transaction = cn.BeginTransaction();
            // Dapper runs the INSERT once per element of rows; the transaction makes the batch
            // all-or-nothing.
            await cn.ExecuteAsync(SqlQuery, rows, transaction);
            transaction.Commit();
        }
        // Counts rows that passed the filters, not the points sent.
        status.Accepted = rows.Count;
        return status;
    }

    // `date` null = the van's live session, else the session on that business date.
    // Accuracy gate: a 200 m fix is the network guessing from cell towers, and it lands
    // far enough off the road that the next real fix looks like the driver jumped.
    private async Task<List<VanMonitorRow>> LoadVansAsync(DateTime? date, List<int> branchIds, int? vanId)
    {
        // Each active van in the given branches appears once, joined to the single session chosen
        // by SessionPick; vans with no such session still appear with null session columns. A null
        // @VanId matches every van.
        SqlQuery = @"
SELECT v.`Id` AS VanId, v.`VanCode`, v.`VanName`, v.`VehiclePlateNo`, u.`Name` AS DriverName, b.`Name` AS BranchName,
       v.`RouteId`, r.`RouteName`,
       s.`Id` AS SessionId, s.`Status` AS SessionStatus, s.`BusinessDate`, s.`OpenedAt`, s.`ClosedAt`,
       (SELECT COUNT(*) FROM `TblRouteCustomer` rc WHERE rc.`RouteId` = v.`RouteId`) AS RouteCustomers
FROM `TblVan` v
LEFT JOIN `TblAppUser` u ON u.`Id` = v.`DriverUserId`
LEFT JOIN `TblBranch` b ON b.`Id` = v.`BranchId`
LEFT JOIN `TblRoute` r ON r.`Id` = v.`RouteId`
LEFT JOIN `TblVanDaySession` s ON s.`Id` = (" + SessionPick + @")
WHERE v.`IsActive` = 1 AND v.`BranchId` IN @BranchIds AND (@VanId IS NULL OR v.`Id` = @VanId)
ORDER BY v.`VanName`;";
        // Only the date part is passed so it compares equal to BusinessDate.
        IEnumerable<VanMonitorRow> rows = await GetDataListAsync<VanMonitorRow>(SqlQuery, new
        {
            Date = date?.Date,
            BranchIds = branchIds,
            VanId = vanId
        });
        var vans = rows.ToList();

        var sessionIds = vans.Where(v => v.SessionId != null).Select(v => v.SessionId!.Value).ToList();
        // Every remaining query filters on IN @SessionIds, so with no sessions they are skipped
        // and the vans are returned as loaded.
        if (!sessionIds.Any())
        {
            return vans;
        }

        // Keeps at most the two newest fixes per session among those within the accuracy gate,
        // newest first with Id breaking ties; rn is cast so it maps onto the long tuple field.
        SqlQuery = @"
SELECT x.`VanDaySessionId`, x.`RecordedAt`, x.`Lat`, x.`Lng`, x.`Accuracy`, x.`Speed`, x.`Heading`, CAST(x.rn AS SIGNED) AS rn
FROM (
    SELECT l.*, ROW_NUMBER() OVER (PARTITION BY l.`VanDaySessionId` ORDER BY l.`RecordedAt` DESC, l.`Id` DESC) AS rn
    FROM `TblVanLocation` l
    WHERE l.`VanDaySessionId` IN @SessionIds AND (l.`Accuracy` IS NULL OR l.`Accuracy` <= @MaxAccuracy)
) x
WHERE x.rn <= 2;";
        // Dapper maps these tuple fields by column position, so the SELECT order must match the
        // tuple order.
        IEnumerable<(int Session, DateTime RecordedAt, double Lat, double Lng, double? Accuracy, double? Speed, double? Heading, long Rn)> locations =
            await GetDataListAsync<(int Session, DateTime RecordedAt, double Lat, double Lng, double? Accuracy, double? Speed, double? Heading, long Rn)>(
                SqlQuery, new { SessionIds = sessionIds, MaxAccuracy = MaxAccuracyMetres });
        // row 1 is now, row 2 the fix the speed is measured against, when no speed was sent
        Dictionary<int, List<(int Session, DateTime RecordedAt, double Lat, double Lng, double? Accuracy, double? Speed, double? Heading, long Rn)>> last =
            locations.GroupBy(p => p.Session).ToDictionary(g => g.Key, g => g.OrderBy(p => p.Rn).ToList());

        // Sales count Open and Closed invoices; receipts count confirmed payments only.
        SqlQuery = @"
SELECT m.`VanDaySessionId`, COUNT(*), COALESCE(SUM(m.`TotalAmountWithTax` * m.`ExchangeRate`), 0)
FROM `TblInvoiceMaster` m
WHERE m.`VanDaySessionId` IN @SessionIds AND m.`Status` IN (@Open, @Closed)
GROUP BY m.`VanDaySessionId`;";
        // Amounts are converted with each invoice's ExchangeRate; a session with no invoices is
        // absent here and keeps the row's default count and amount.
        IEnumerable<(int Session, int Count, decimal Amount)> sales =
            await GetDataListAsync<(int Session, int Count, decimal Amount)>(SqlQuery, new { SessionIds = sessionIds, Open = (int)Invoice.InvoiceStatusEnum.Open, Closed = (int)Invoice.InvoiceStatusEnum.Closed });
        var salesBySession = sales.ToDictionary(s => s.Session);

        SqlQuery = @"
SELECT m.`VanDaySessionId`, COALESCE(SUM(m.`AmountReceived` * m.`ExchangeRate`), 0)
FROM `TblCustomerPaymentMaster` m
WHERE m.`VanDaySessionId` IN @SessionIds AND m.`Status` = @Confirmed
GROUP BY m.`VanDaySessionId`;";
        IEnumerable<(int Session, decimal Amount)> received =
            await GetDataListAsync<(int Session, decimal Amount)>(SqlQuery, new { SessionIds = sessionIds, Confirmed = (int)CustomerPayment.VanStatus.Confirmed });
        // GetValueOrDefault below gives 0 for sessions with no confirmed receipts.
        var receivedBySession = received.ToDictionary(s => s.Session, s => s.Amount);

        // DISTINCT is applied over the union, so a customer who both bought and paid in the
        // session counts once.
        SqlQuery = @"
SELECT x.`VanDaySessionId`, COUNT(DISTINCT x.`CustomerId`)
FROM (
    SELECT `VanDaySessionId`, `CustomerId` FROM `TblInvoiceMaster` WHERE `VanDaySessionId` IN @SessionIds AND `Status` IN (@Open, @Closed)
    UNION ALL
    SELECT `VanDaySessionId`, `CustomerId` FROM `TblCustomerPaymentMaster` WHERE `VanDaySessionId` IN @SessionIds AND `Status` = @Confirmed
) x
GROUP BY x.`VanDaySessionId`;";
        IEnumerable<(int Session, int Count)> visitedCounts =
            await GetDataListAsync<(int Session, int Count)>(SqlQuery, new { SessionIds = sessionIds, Open = (int)Invoice.InvoiceStatusEnum.Open, Closed = (int)Invoice.InvoiceStatusEnum.Closed, Confirmed = (int)CustomerPayment.VanStatus.Confirmed });
        var visitedBySession = visitedCounts.ToDictionary(s => s.Session, s => s.Count);

        // Read once so every van is judged against the same instant.
        var now = DateTime.UtcNow;
        foreach (VanMonitorRow van in vans)
        {
            // A van with no chosen session is NotStarted and gets no totals or position.
            if (van.SessionId is not { } sessionId)
            {
                van.Status = "NotStarted";
                continue;
            }
            if (salesBySession.TryGetValue(sessionId, out var s))
            {
                van.InvoiceCount = s.Count;
                van.SalesAmount = s.Amount;
            }
            van.ReceivedAmount = receivedBySession.GetValueOrDefault(sessionId);
            van.CustomersVisited = visitedBySession.GetValueOrDefault(sessionId);

            if (last.TryGetValue(sessionId, out var points) && points.Any())
            {
                // Position, heading and last-seen time come from the newest fix (rn 1).
                var p = points[0];
                van.Lat = p.Lat;
                van.Lng = p.Lng;
                van.Accuracy = p.Accuracy;
                van.Heading = p.Heading;
                van.LastSeenAt = p.RecordedAt;
                van.Speed = p.Speed;
                // Example fallback: fixes 300 m apart recorded 60 s apart give 5 m/s, above
                // MovingSpeed. A zero or negative gap leaves Speed null.
                if (van.Speed == null && points.Count > 1)
                {
                    var seconds = (p.RecordedAt - points[1].RecordedAt).TotalSeconds;
                    if (seconds > 0)
                    {
                        van.Speed = Distance(points[1].Lat, points[1].Lng, p.Lat, p.Lng) / seconds;
                    }
                }
            }

            // Order matters: any non-open session is DayClosed whatever its fixes; an open one
            // with no accepted fix is NoSignal; staleness is checked before speed, so a van last
            // seen moving 15 minutes ago shows Offline. A null Speed fails the >= test and falls
            // to Stopped.
            van.Status = van.SessionStatus switch
            {
                (int)Man_DayEnd.VanDayStatus.Open when van.LastSeenAt == null => "NoSignal",
                (int)Man_DayEnd.VanDayStatus.Open when (now - van.LastSeenAt.Value).TotalMinutes > OfflineMinutes => "Offline",
                (int)Man_DayEnd.VanDayStatus.Open when van.Speed >= MovingSpeed => "Moving",
                (int)Man_DayEnd.VanDayStatus.Open => "Stopped",
                _ => "DayClosed"
            };
        }
        return vans;
    }

    public Task<List<VanMonitorRow>> GetVansAsync(DateTime? date, List<int> branchIds) =>
        LoadVansAsync(date, branchIds, null);

    public async Task<VanTrackDetail> GetTrackAsync(int vanId, DateTime? date, List<int> branchIds)
    {
        // Going through LoadVansAsync applies the branch and active filters, so a van outside
        // branchIds or inactive returns null.
        List<VanMonitorRow> vans = await LoadVansAsync(date, branchIds, vanId);
        VanMonitorRow? van = vans.FirstOrDefault();
        if (van == null)
        {
            return null;
        }
        var detail = new VanTrackDetail { Van = van };
        if (van.SessionId is not { } sessionId)
        {
            // A van with no session gets only its monitor row, no track or documents.
            return detail;
        }

        // Open and close coordinates are nullable, so a session opened or closed without a
        // position leaves them null.
        var open = await GetDataSingleAsync<(double? lat, double? lng, double? closeLat, double? closeLng)>(
            "SELECT `OpenLat`, `OpenLng`, `CloseLat`, `CloseLng` FROM `TblVanDaySession` WHERE `Id` = @Id;",
            new { Id = sessionId });
        detail.OpenLat = open.lat;
        detail.OpenLng = open.lng;
        detail.CloseLat = open.closeLat;
        detail.CloseLng = open.closeLng;

        SqlQuery = @"
SELECT `RecordedAt`, `Lat`, `Lng`, `Accuracy`, `Speed`
FROM `TblVanLocation`
WHERE `VanDaySessionId` = @SessionId AND (`Accuracy` IS NULL OR `Accuracy` <= @MaxAccuracy)
ORDER BY `RecordedAt`, `Id`;";
        // The full track, oldest first, under the same accuracy gate as the monitor.
        var points = (await GetDataListAsync<VanTrackPoint>(SqlQuery, new { SessionId = sessionId, MaxAccuracy = MaxAccuracyMetres })).ToList();
        // DropJumps must run before BuildMovement, which reads detail.Points for distance and
        // stops.
        detail.Points = DropJumps(points);
        BuildMovement(detail);

        // The session's invoices, confirmed receipts and credit notes other than drafts
        // and voids, in the order they were raised.
        SqlQuery = @"
SELECT 'Invoice' AS RefType, m.`Id`, m.`FullVchNo`, m.`CreatedAt`, m.`CustomerId`, c.`ClientName` AS CustomerName,
       m.`TotalAmountWithTax` * m.`ExchangeRate` AS Amount
FROM `TblInvoiceMaster` m LEFT JOIN `TblClient` c ON c.`Id` = m.`CustomerId`
WHERE m.`VanDaySessionId` = @SessionId AND m.`Status` IN (@Open, @Closed)
UNION ALL
SELECT 'CustomerPayment', m.`Id`, m.`FullVchNo`, m.`CreatedAt`, m.`CustomerId`, c.`ClientName`, m.`AmountReceived` * m.`ExchangeRate`
FROM `TblCustomerPaymentMaster` m LEFT JOIN `TblClient` c ON c.`Id` = m.`CustomerId`
WHERE m.`VanDaySessionId` = @SessionId AND m.`Status` = @Confirmed
UNION ALL
SELECT 'CreditNote', m.`Id`, m.`FullVchNo`, m.`CreatedAt`, m.`CustomerId`, c.`ClientName`, m.`TotalAmountWithTax` * m.`ExchangeRate`
FROM `TblCreditNoteMaster` m LEFT JOIN `TblClient` c ON c.`Id` = m.`CustomerId`
WHERE m.`VanDaySessionId` = @SessionId AND m.`Status` NOT IN (@CnDraft, @CnVoid)
ORDER BY CreatedAt;";
        // Amounts are converted with each document's ExchangeRate; credit notes are listed but
        // count toward neither sales nor receipts below.
        detail.Documents = (await GetDataListAsync<VanMonitorDocument>(SqlQuery, new
        {
            SessionId = sessionId, Open = (int)Invoice.InvoiceStatusEnum.Open, Closed = (int)Invoice.InvoiceStatusEnum.Closed,
            Confirmed = (int)CustomerPayment.VanStatus.Confirmed,
            CnDraft = (int)CreditNote.VanStatus.Draft, CnVoid = (int)CreditNote.VanStatus.VanVoid
        })).ToList();

        // On-route customers plus anyone served today off-route, so an unplanned stop shows
        // on the supervisor's map too.
        var servedIds = detail.Documents.Where(d => d.CustomerId != null).Select(d => d.CustomerId!.Value).Distinct().ToList();
        // Customers with either coordinate equal to 0 are left off the map, even when served or on
        // the route.
        SqlQuery = @"
SELECT c.`Id`, c.`ClientName` AS Name, c.`ClientCode` AS Code, c.`LocationLat` AS Lat, c.`LocationLng` AS Lng,
       (rc.`Id` IS NOT NULL) AS OnRoute, rc.`VisitOrder`
FROM `TblClient` c
LEFT JOIN `TblRouteCustomer` rc ON rc.`CustomerId` = c.`Id` AND rc.`RouteId` = @RouteId
WHERE (rc.`Id` IS NOT NULL OR c.`Id` IN @ServedIds)
  AND c.`LocationLat` <> 0 AND c.`LocationLng` <> 0;";
        // A van with no route passes 0 as RouteId, so only served customers are picked up through
        // ServedIds.
        var customers = (await GetDataListAsync<VanMonitorCustomer>(SqlQuery, new { RouteId = van.RouteId ?? 0, ServedIds = servedIds })).ToList();
        foreach (var c in customers)
        {
            var visits = detail.Documents.Where(d => d.CustomerId == c.Id).ToList();
            // Any document marks the customer visited, a credit note included.
            c.Visited = visits.Any();
            c.SalesAmount = visits.Where(d => d.RefType == "Invoice").Sum(d => d.Amount);
            c.ReceivedAmount = visits.Where(d => d.RefType == "CustomerPayment").Sum(d => d.Amount);
        }
        // Route customers come first in visit order; off-route customers have a null VisitOrder
        // and follow, sorted by name.
        detail.Customers = customers.OrderBy(c => c.VisitOrder ?? int.MaxValue).ThenBy(c => c.Name).ToList();

        return detail;
    }

    // Great-circle distance in metres.
    private static double Distance(double lat1, double lng1, double lat2, double lng2)
    {
        // Haversine formula: 12742000 is twice a mean Earth radius of 6,371 km, in metres.
        double ToRad(double d) => d * Math.PI / 180;
        var dLat = ToRad(lat2 - lat1);
        var dLng = ToRad(lng2 - lng1);
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                Math.Cos(ToRad(lat1)) * Math.Cos(ToRad(lat2)) * Math.Sin(dLng / 2) * Math.Sin(dLng / 2);
        // Math.Min clamps rounding error above 1, which would otherwise make Asin return NaN.
        return 12742000 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    // A fix between two points that imply an impossible speed is a GPS jump, and it would
    // otherwise draw the van teleporting across town and add the jump to the distance.
    private static List<VanTrackPoint> DropJumps(List<VanTrackPoint> points)
    {
        // Each point is tested against the last kept point, not the last seen, so fixes after a
        // dropped jump are measured from the pre-jump position.
        var kept = new List<VanTrackPoint>(points.Count);
        foreach (VanTrackPoint p in points)
        {
            if (kept.Count > 0)
            {
                VanTrackPoint prev = kept[kept.Count - 1];
                // The gap is floored at one second, so two fixes with the same timestamp do not
                // divide by zero. Example: 2 km in 20 s is 100 m/s, above MaxPlausibleSpeed, so
                // the fix is dropped.
                var seconds = Math.Max(1, (p.RecordedAt - prev.RecordedAt).TotalSeconds);
                if (Distance(prev.Lat, prev.Lng, p.Lat, p.Lng) / seconds > MaxPlausibleSpeed)
                {
                    continue;
                }
            }
            kept.Add(p);
        }
        return kept;
    }

    // Distance covered from the fixes, and where the van sat still for five minutes or
    // more - a delivery. Distance is only counted for steps longer than the fixes'
    // accuracy, so a car idling for twenty minutes adds nothing.
    private static void BuildMovement(VanTrackDetail detail)
    {
        List<VanTrackPoint> points = detail.Points;
        double distance = 0;
        for (var i = 1; i < points.Count; i++)
        {
            var step = Distance(points[i - 1].Lat, points[i - 1].Lng, points[i].Lat, points[i].Lng);
            // The threshold is the smaller of the two accuracies, null read as 10, never below 10
            // m. Example: accuracies 25 and 40 give 25; a 20 m step is ignored, a 30 m step is
            // added in full.
            var noise = Math.Max(10, Math.Min(points[i - 1].Accuracy ?? 10, points[i].Accuracy ?? 10));
            if (step > noise)
            {
                distance += step;
            }
        }
        // Steps under the threshold are discarded rather than carried forward, so slow creeping
        // between close fixes adds nothing.
        detail.DistanceKm = Math.Round(distance / 1000, 2);

        var stops = new List<VanStop>();
        for (var i = 0; i < points.Count; i++)
        {
            var j = i;
            // The cluster grows while each next fix stays within StopRadiusMetres of the first fix
            // i, not of the previous one, so slow drift eventually ends it.
            while (j + 1 < points.Count && Distance(points[i].Lat, points[i].Lng, points[j + 1].Lat, points[j + 1].Lng) <= StopRadiusMetres)
            {
                j++;
            }
            var minutes = (points[j].RecordedAt - points[i].RecordedAt).TotalMinutes;
            // Example: fixes at 10:00, 10:03 and 10:07 all within 60 m of the first make a
            // 7-minute stop at their averaged position; a cluster shorter than StopMinMinutes is
            // skipped and the scan moves on by one fix.
            if (minutes >= StopMinMinutes)
            {
                var cluster = points.Skip(i).Take(j - i + 1).ToList();
                stops.Add(new VanStop
                {
                    From = points[i].RecordedAt,
                    To = points[j].RecordedAt,
                    Lat = cluster.Average(p => p.Lat),
                    Lng = cluster.Average(p => p.Lng),
                    Minutes = (int)Math.Round(minutes)
                });
                // Setting i to j means the loop's increment starts the next search after the
                // cluster, so stops never overlap.
                i = j;
            }
        }
        detail.Stops = stops;
        if (points.Count > 1)
        {
            // Moving time is the whole track span minus rounded stop minutes, floored at 0, so
            // gaps with no fixes count as moving. With fewer than two points both totals keep
            // their defaults.
            var span = (points[points.Count - 1].RecordedAt - points[0].RecordedAt).TotalMinutes;
            detail.StoppedMinutes = stops.Sum(s => s.Minutes);
            detail.MovingMinutes = Math.Max(0, (int)Math.Round(span) - detail.StoppedMinutes);
        }
    }
}
