// Stand-in for the product's cloud web API: the routes 013 WorklistAssistant calls with a master's or a
// radiologist's credentials (api/assistant/SetUser, DeleteUser; api/radiology/GetWorkInfo).
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Radiology.Entities;

namespace CloudServer
{
    public partial class CloudStore
    {
        private void MapAssistantRoutes(WebApplication app)
        {
            app.MapPost("api/assistant/SetUser", (SetUserRequest request, HttpRequest http) => SetUser(request, http));
            app.MapPost("api/assistant/DeleteUser", (DeleteUserRequest request, HttpRequest http) => DeleteUser(request, http));
            // A user whose Site is set is served under /<site>/; elsewhere the request is redirected there.
            app.MapGet("api/radiology/GetWorkInfo", (HttpRequest http) => GetWorkInfo(null, http));
            app.MapGet("{site}/api/radiology/GetWorkInfo", (string site, HttpRequest http) => GetWorkInfo(site, http));
        }

        /// <summary>Adds (UserId 0) or changes a master's radiologist account; the credentials must be a user's.</summary>
        private IResult SetUser(SetUserRequest request, HttpRequest http)
        {
            lock (Sync)
            {
                var master = FindMaster(HeaderAuthString(http));
                if (master == null)
                    return Error(401, "Authorization has been denied for this request.");
                var user = FindUser(request.AuthString);
                if (user == null)
                    return Error(400, "Wrong user name or password of the account.");
                MasterAccount account;
                if (request.UserId == 0)
                {
                    account = new MasterAccount
                    {
                        Id = Data.Masters.SelectMany(m => m.Accounts).Select(a => a.Id).DefaultIfEmpty().Max() + 1
                    };
                    master.Accounts.Add(account);
                }
                else
                {
                    account = master.Accounts.FirstOrDefault(a => a.Id == request.UserId);
                    if (account == null)
                        return Error(400, "No such account.");
                }
                account.UserName = user.UserName;
                ParseAuthString(request.AuthString, out _, out account.Password);
                return Ok(ToAssistantRadUser(account));
            }
        }

        /// <summary>Removes a master's account; answers whether it was there.</summary>
        private IResult DeleteUser(DeleteUserRequest request, HttpRequest http)
        {
            lock (Sync)
            {
                var master = FindMaster(HeaderAuthString(http));
                if (master == null)
                    return Error(401, "Authorization has been denied for this request.");
                return Ok(master.Accounts.RemoveAll(a => a.Id == request.UserId) > 0);
            }
        }

        /// <summary>
        /// Counts the encounters waiting to be read (a procedure with images attached or rejected by the reading
        /// physician) on the user's own list (TeamId 0) and on each of its reading teams, by urgency.
        /// </summary>
        private IResult GetWorkInfo(string site, HttpRequest http)
        {
            lock (Sync)
            {
                var user = AuthUser(http);
                if (user == null)
                    return Error(401, "Authorization has been denied for this request.");
                if (!string.Equals(user.Site ?? "", site ?? "", StringComparison.OrdinalIgnoreCase))
                {
                    var root = http.Scheme + "://" + http.Host + http.PathBase + "/";
                    return Results.Redirect(root + (user.Site == null ? "" : user.Site + "/"));
                }
                var procedures = (Data.Data.Procedures ?? new Procedure[0])
                    .Where(p => p.Status == ProcedureStatus.ImagesAttached || p.Status == ProcedureStatus.ReadingPhysRejected)
                    .ToList();
                var items = (Data.Data.Encounters ?? new Encounter[0])
                    .SelectMany(e =>
                    {
                        var own = procedures.Where(p => p.EncounterId == e.Id);
                        var lists = own.Where(p => p.AssignedDoctorId == user.StaffId).Select(p => 0)
                            .Concat(own.Where(p => p.AssignedTeamId.HasValue && user.TeamIds.Contains(p.AssignedTeamId.Value))
                                       .Select(p => p.AssignedTeamId.Value))
                            .Distinct();
                        return lists.Select(teamId => new { TeamId = teamId, Status = e.EmergencyCase });
                    })
                    .GroupBy(x => x)
                    .Select(g => new WorkListInfoItem { TeamId = g.Key.TeamId, Status = g.Key.Status, Count = g.Count() })
                    .OrderBy(i => i.TeamId).ThenBy(i => i.Status)
                    .ToArray();
                return Ok(new WorkListInfo
                {
                    Items = items,
                    Teams = Data.Teams.Where(t => user.TeamIds.Contains(t.Id)).ToArray(),
                });
            }
        }
    }
}
