/*
 * Serves a document store over paths under /api/tracked_db/, keeping each schema's documents in
 * its own table named "tsd_" plus the schema path with slashes removed. GetResponseJson reads the
 * body and splits the path into schema, database and document name. It then branches on document
 * versus database level and on the HTTP method, running SQL through Database.SqlExec. Reads and
 * deletes touch only rows whose deleted column is empty, and a database's own record is the row
 * with an empty id. Writes raise comet events describing the change.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Data.SQLite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quatezo.Emulator.ApiCommands {
  public class TrackedDatabaseCommand : JsonCommand {
    public TrackedDatabaseCommand(EmulatedSystem system, ArmadaDatabase database) : base(system, database) {
    }

    /// <summary>
    /// Group 1 is a greedy schema path that may contain slashes, group 2 the database and group 3 a
    /// possibly empty document name. For /api/tracked_db/app/v1/users/doc1, backtracking yields
    /// "app/v1", "users" and "doc1". /api/tracked_db/app/users/ also matches, with an empty group
    /// 3.
    /// </summary>
    private static Regex _documentPathRE = new Regex(@"^/api/tracked_db/(?:([-\w_/]+)/)([-\w_]+)/([-\w_\.@~%]*)$", RegexOptions.Compiled);
    /// <summary>
    /// Tried only when the document pattern fails, so /api/tracked_db/app/_all_dbs gives schema
    /// "app" and name "_all_dbs".
    /// </summary>
    private static Regex _databasePathRE = new Regex(@"^/api/tracked_db/(?:([-\w_/]+)/)([-\w_]*)$", RegexOptions.Compiled);
    protected override JToken GetResponseJson(HttpServerRequest request) {
      string requestData;
      // The body is read in full before routing because the _delta, document write and database
      // PUT or DELETE branches all use it.
      using(Stream requestStream = request.GetRequestStream()) {
        using (StreamReader requestReader = new StreamReader(requestStream, Encoding.UTF8)) {
          requestData = requestReader.ReadToEnd();
        }
      }

      string session_key = request.QueryString["session_key"];
      string match_id = request.QueryString["match_id"];
      string method = request.Method;
      bool found = false;

      string tdb_schema_name = null;
      string tdb_name = null;
      string tdb_docname = null;
      JToken res = null;

      Match documentMatch = _documentPathRE.Match(request.Path);

      if (documentMatch.Success) {
        tdb_schema_name = documentMatch.Groups[1].Value;
        tdb_name = documentMatch.Groups[2].Value;
        tdb_docname = documentMatch.Groups[3].Value;
      } else {
        Match databaseMatch = _databasePathRE.Match(request.Path);
        if (databaseMatch.Success) {
          tdb_docname = "";  // default: fetch all docs/dbs
          tdb_schema_name = databaseMatch.Groups[1].Value;
          tdb_name = databaseMatch.Groups[2].Value;
        } else {
          // Paths matching neither pattern return null here, skipping both the comet event and the
          // fallback reply built at the end.
          return null;
        }
      }

      // "app/v1" becomes table "tsd_appv1", so different schema paths can share a table.
      tdb_schema_name = tdb_schema_name.Replace("/", "");

      string tdb_data_table = "tsd_" + tdb_schema_name;

      DateTime now = DateTime.UtcNow;
      string stamp = now.ToString("s");

      string fmt_description = request.QueryString["description"];

      string comet_type = null;
      JToken comet_data = null;


      // A non-empty document name selects document-level handling. An empty one, from the database
      // pattern or a trailing slash, selects database-level handling.
      if (tdb_docname != "") {
        if (method == "GET") {
          // Of the underscore names, only _all_docs is handled here. Any other such GET leaves res
          // null and gets the fallback reply.
          if (tdb_docname.StartsWith("_")) {
            if (tdb_docname == "_all_docs") {
              // A synonym for GET <tdb-name>/
              JArray rows = Database.SqlExec(tdb_data_table, @"SELECT content FROM ""%s"" WHERE db_name = @a AND id != '' AND deleted = ''", tdb_name);
              // The empty-id record row is excluded, so a database without documents yields no
              // rows and is reported as missing, like an unknown one.
              found = rows != null;
              if (found && rows.Count > 0) {
                JArray arr = new JArray();
                foreach (JToken row in rows) {
                  arr.Add(JObject.Parse(row["content"].ToString()));
                }
                res = arr;
              } else {
                res = new JObject(new JProperty("ok", false), new JProperty("error", "No such database"));
              }
            }
          } else {
            JArray rows = Database.SqlExec(tdb_data_table, @"SELECT content FROM ""%s"" WHERE db_name = @a AND id = @b AND deleted = ''", tdb_name, tdb_docname);
            found = rows != null;
            // Exactly one live row is required. Zero rows, a null result or duplicate rows all
            // give "No such document".
            if (found && rows.Count == 1) {
              res = JObject.Parse(rows[0]["content"].ToString());
            } else {
              res = new JObject(new JProperty("ok", false), new JProperty("error", "No such document"));
            }
          }
        } else if (method == "POST" && tdb_docname == "_delta") {
          // The body holds "old" and "new" objects keyed by document id, plus an optional
          // description used only when the query string has none.
          JObject delta = JObject.Parse(requestData);

          JObject d_old = (JObject)delta["old"];
          JObject d_new = (JObject)delta["new"];

          if (fmt_description == null && delta.Property("description") != null) {
            fmt_description = delta["description"].ToString();
          }

          string err = null;

          if (err == null) {
            // Both objects must list exactly the same ids, and the first id missing from either
            // side becomes err. On a mismatch the block below is skipped, so res stays null and
            // the generic fallback reply is returned instead of this message.
            foreach (var kvp in d_old) {
              string key = kvp.Key;
              if (d_new.Property(key) == null) {
                err = key + " in old not in new";
                break;
              }
            }
            if (err == null) {
              foreach (var kvp in d_new) {
                string key = kvp.Key;
                if (d_old.Property(key) == null) {
                  err = key + " in new not in old";
                  break;
                }
              }
            }
          }

          if (err == null) {
            JObject d_actual = new JObject();
            bool changed = false;
            // All ids are applied within one Database.Transaction call, whose second argument
            // reports whether err is still null. A conflict sets err and returns from the
            // delegate, so later ids are not processed.
            Database.Transaction(delegate(){
                foreach (var kvp in d_old) {
                  var key = kvp.Key;
                  var valueOld = kvp.Value;
                  var valueNew = d_new.Property(key).Value;
                  string old_key = null;
                  JToken old_value = null;


                  JArray rows = Database.SqlExec(tdb_data_table, @"SELECT content FROM ""%s"" WHERE db_name = @a AND id = @b AND deleted = ''", tdb_name, key);
                  if (rows.Count > 1) {
                    err = "Conflict at " + key;
                    return;
                  }


                  // Old null means create and requires no stored row. New null means delete and
                  // requires a stored row. Anything else is a field merge.
                  if (valueOld.Type == JTokenType.Null) {
                    // assume old existing doc is a nonexistant doc (NULL or SQL NULL)
                    if (rows.Count == 0) {
                      // hope the new value is an object so the rewinder knows what to do
                      old_value = valueNew;

                      // create (add)
                      d_actual[key] = valueNew;
                    } else {
                      err = string.Format("Conflict at {0}, insert on existing", key);
                      return;
                    }
                  } else if (valueNew.Type == JTokenType.Null) {
                    // assume new value(doc) means delete
                    if (rows.Count > 0) {
                      old_key = key;
                      d_actual[key] = JValue.CreateNull();
                    } else {
                      err = string.Format("Conflict at {0}, delete on nonexisting", key);
                      return;
                    }
                  } else {
                    // The stored document, or an empty one, is updated only for field names
                    // present in the old value, whose contents are never compared with what is
                    // stored. Example: stored {"a":1,"b":2}, old {"a":1}, new {"a":5,"c":3} gives
                    // {"a":5,"b":2}.
                    JObject doc;
                    if (rows.Count == 1) {
                      doc = JObject.Parse(rows[0]["content"].ToString());
                    } else if (rows.Count == 0) {
                      doc = new JObject();
                    } else {
                      err = string.Format("Internal error at {0}, multiple existing", key);
                      return;
                    }

                    JObject sourceDoc = (JObject)valueOld;
                    foreach (var kvp2 in sourceDoc) {
                      var key2 = kvp2.Key;

                      if (((JObject)valueNew)[key2].Type == JTokenType.Null) {
                        doc[key2] = JValue.CreateNull();
                      } else {
                        doc[key2] = ((JObject)valueNew)[key2];
                      }
                    }
                    old_key = key;
                    old_value = doc;
                  }

                  // Create sets only old_value, delete only old_key, and merge both. An update is
                  // therefore a delete followed by an insert carrying this request's stamp.
                  if (old_key != null) {
                    Database.SqlExec(tdb_data_table, @"DELETE FROM ""%s"" WHERE db_name = @a AND id = @b AND deleted = ''", tdb_name, old_key);
                    changed = true;
                  }
                  if (old_value != null) {
                    Database.SqlExec(tdb_data_table, @"INSERT INTO ""%s"" (db_name, id, content, added) VALUES (@a, @b, @c, @d)", tdb_name, key, old_value.ToString(Formatting.None), stamp);
                    changed = true;
                  }
                }
              }, () => err == null);

            // The event echoes the request's old and new objects, not the merged documents. It is
            // raised only if no error occurred and a row was written.
            if (err == null && changed) {
              comet_type = "#tracked_db_delta";
              comet_data = new JObject(
                                       new JProperty("schema", tdb_schema_name),
                                       new JProperty("db", tdb_name),
                                       new JProperty("source_session_key", session_key),
                                       new JProperty("description", fmt_description),
                                       new JProperty("old", d_old),
                                       new JProperty("new", d_new)
                                       );
            }

            res = new JObject(new JProperty("ok", err == null),
                              new JProperty("error", err == null ? JValue.CreateNull() : new JValue(err))
                              );
          }
        } else if (method == "POST" || method == "PUT" || method == "DELETE") {
          // Other POSTs, and every PUT or DELETE on a named document, replace it whole. The
          // event's old holds the first stored row or null, and new stays null for DELETE.
          JToken comet_oldData = null;
          JToken comet_newData = null;
          JArray oldRows = Database.SqlExec(tdb_data_table, "SELECT content FROM \"%s\" WHERE db_name = @a AND id = @b AND deleted = ''", tdb_name, tdb_docname);
          found = oldRows != null;
          if (found) {
            comet_oldData = new JObject();
            comet_newData = new JObject();
            comet_newData[tdb_docname] = JValue.CreateNull();
            comet_oldData[tdb_docname] = oldRows.Count==0?(JToken)JValue.CreateNull():JObject.Parse(oldRows[0]["content"].ToString());
          }

          if (found && (method == "PUT" || method == "POST")) {
            // Parsing happens before the delete below, so a malformed body throws without removing
            // the stored document.
            comet_newData[tdb_docname] = JObject.Parse(requestData);
          }
          if (found) {
            // A DELETE of a missing document still replies ok true and raises an event with old
            // and new both null.
            oldRows = Database.SqlExec(tdb_data_table, @"DELETE FROM ""%s"" WHERE db_name = @a AND id = @b AND deleted = ''", tdb_name, tdb_docname);
            res = new JObject(new JProperty("ok", true));
          }
          if (found && (method == "PUT" || method == "POST")) {
            Database.SqlExec(tdb_data_table, @"INSERT INTO ""%s"" (db_name, id, content, added) VALUES (@a, @b, @c, @d)", tdb_name, tdb_docname, requestData, stamp);
          }

          if (found) {
            comet_type = "#tracked_db_delta";
            comet_data = new JObject(
              new JProperty("schema", tdb_schema_name),
              new JProperty("db", tdb_name),
              new JProperty("source_session_key", session_key),
              new JProperty("description", fmt_description),
              new JProperty("old", comet_oldData),
              new JProperty("new", comet_newData)
              );
          }
        }
      } else {
        if (method == "GET") {
          if (tdb_name == "_all_dbs") {
            // Without match_id, the empty id selects each database's record row. With one, that
            // document is returned from every database in the schema, keyed by db_name, and a
            // later row with the same db_name overwrites an earlier one.
            string id = match_id ?? "";
            JArray rows = Database.SqlExec(tdb_data_table, @"SELECT db_name, content FROM ""%s"" WHERE id = @a AND deleted = ''", id);
            found = rows != null;
            if (found) {
              res = new JObject();
              foreach (JToken row in rows) {
                res[row["db_name"].ToString()] = JObject.Parse(row["content"].ToString());
                
              }
            }
          }
        } else if (method == "PUT") {
          fmt_description = fmt_description ?? string.Format("Create database '{0}'", tdb_name);
          // The record row gets an empty id and the raw body as content, and no check is made for
          // an existing database of that name.
          Database.SqlExec(tdb_data_table, @"INSERT INTO ""%s"" (db_name, id, content, added) VALUES (@a, @b, @c, @d)", tdb_name, "", requestData, stamp);
          res = new JObject(new JProperty("ok", true));
          comet_type = "#tracked_db_create";
          comet_data = new JObject(
            new JProperty("schema", tdb_schema_name),
            new JProperty("db", tdb_name)
            );
        } else if (method == "DELETE") {
          JArray db_names;
          // A non-empty body must be a JSON array of database names and replaces the path's name.
          // Otherwise only the path's name is deleted.
          if (requestData != null && requestData.Length > 0) {
            db_names = JArray.Parse(requestData);
          } else {
            db_names = new JArray(new JValue(tdb_name));
          }
          found = true;

          JArray _deleted = new JArray();
          JArray _nondeleted = new JArray();
          JArray comet_deletes = new JArray();

          Database.Transaction(delegate{
              foreach (JToken idValue in db_names) {
                string id = idValue.ToString();
                // Every live row, the record row included, is read first so the event can carry
                // what was removed. Names with no live rows go to nondeleted.
                JArray oldRows = Database.SqlExec(tdb_data_table, @"SELECT * FROM ""%s"" WHERE db_name = @a AND deleted = ''", id);
                if (oldRows == null || oldRows.Count == 0) {
                  _nondeleted.Add(new JValue(id));
                  continue;
                }
                Database.SqlExec(tdb_data_table, @"DELETE FROM ""%s"" WHERE db_name = @a AND deleted = ''", id);

                _deleted.Add(new JValue(id));
                
                comet_deletes.Add(new JObject(
                  new JProperty("schema", tdb_schema_name),
                  new JProperty("db", id),
                  new JProperty("deleted", oldRows)
                  ));
              }
            });
          // One event per deleted database is raised after the transaction call. comet_type stays
          // null, so no second event fires at the end.
          foreach (JToken deleted in comet_deletes) {
            System.RaiseCometEvent("[[\"#tracked_db_delete\", " + deleted.ToString(Formatting.None) + "]]");
          }
          
          res = new JObject(
            new JProperty("requested", db_names),
            new JProperty("deleted", _deleted),
            new JProperty("nondeleted", _nondeleted)
            );
        }
      }

      if (comet_type != null && comet_data != null) {
        // The payload is an array holding one [type, data] pair, e.g.
        // [["#tracked_db_create",{"schema":"appv1","db":"users"}]].
        System.RaiseCometEvent("[[\"" + comet_type + "\", " + comet_data.ToString(Formatting.None) + "]]");
      }

      if (res == null) {
        res = new JObject(new JProperty("ok", false),
                          new JProperty("msg", "The request was not processed"),
                          new JProperty("url", request.Path)
                          );
      }

      return res;
    }

  }
}
