#!/usr/bin/env python3
"""Stand-in for the fleet rollout agent: the outside server that commands the pilot's machines
(targets) and shares the SQLite file OfficePilot:RolloutDatabase with the web service.

The web service creates the tables, rollouts and their steps (draft) and approves, cancels,
retries or reconciles a step; the agent reports its targets (fleet_targets) and carries each
approved step through the install stages, writing an event for every status it sets.

  fleet-agent.py <db> register <target> --platform debian|windows [--name N] [--erp E]
                 [--version V] [--digest D] [--queued N] [--backup-ready 0|1]
      reports a target as checked and ready now (insert or update).
  fleet-agent.py <db> advance <rollout> [<target>]
      one agent tick: every active step of the rollout (or only <target>) moves one stage on:
      approved (inside its window) > preparing > draining > backing-up > installing > verifying
      > committing > completed, and rolling-back > rollback-committing > rolled-back. An approved
      step whose window has closed expires. A completed step makes the target report the
      candidate version and digest.
  fleet-agent.py <db> fail <rollout> <target> [reason]
      the install failed on the target: the step starts rolling back.
  fleet-agent.py <db> offline <rollout> <target> [reason]
      the target stopped answering mid-step: the step waits for inspection, keeping the last
      verified stage in retry_state for the web's reconcile.
Prints the resulting status of each step it touched as "<target> <status>".
"""
import argparse
import sqlite3
import sys
import time

ACTOR = "fleet-agent"
NEXT = {
    "preparing": "draining", "draining": "backing-up", "backing-up": "installing",
    "installing": "verifying", "verifying": "committing", "committing": "completed",
    "rolling-back": "rollback-committing", "rollback-committing": "rolled-back",
}
RUNNING = ("preparing", "draining", "backing-up", "installing", "verifying", "committing")


def open_db(path):
    db = sqlite3.connect(path, timeout=5, isolation_level=None)
    db.execute("PRAGMA busy_timeout = 5000")
    if db.execute("SELECT 1 FROM sqlite_master WHERE name='fleet_steps'").fetchone() is None:
        sys.exit("fleet-agent: the rollout database has no fleet tables; start the web service first")
    return db


def event(db, rollout, target, attempt, status, now, reason=None):
    db.execute("INSERT INTO fleet_events (rollout,target_id,attempt,status,actor,at,reason) VALUES (?,?,?,?,?,?,?)",
               (rollout, target, attempt, status, ACTOR, now, reason))


def register(db, args):
    now = int(time.time())
    db.execute("""INSERT INTO fleet_targets (id,name,platform,erp,version,digest,ready,checked_at,queued,backup_ready)
                  VALUES (?,?,?,?,?,?,1,?,?,?)
                  ON CONFLICT(id) DO UPDATE SET name=excluded.name, platform=excluded.platform, erp=excluded.erp,
                      version=excluded.version, digest=excluded.digest, ready=1, checked_at=excluded.checked_at,
                      queued=excluded.queued, backup_ready=excluded.backup_ready""",
               (args.target, args.name or args.target, args.platform, args.erp, args.version, args.digest, now,
                args.queued, args.backup_ready))
    print(args.target, "ready")


def steps(db, rollout, target):
    return db.execute("""SELECT target_id,status,attempt,from_at,until_at,candidate_digest FROM fleet_steps
                         WHERE rollout=? AND (? IS NULL OR target_id=?) ORDER BY position""",
                      (rollout, target, target)).fetchall()


def advance(db, args):
    now = int(time.time())
    db.execute("BEGIN IMMEDIATE")
    for target, status, attempt, start, until, candidate in steps(db, args.rollout, args.target):
        if status == "approved":
            if until is not None and now >= until:
                status = "expired"
            elif start is None or now >= start:
                status = "preparing"
            else:
                continue
        elif status in NEXT:
            status = NEXT[status]
        else:
            continue
        backup = f"{target}-{attempt}-{now}" if status == "installing" else None
        db.execute("""UPDATE fleet_steps SET status=?, backup_id=COALESCE(?,backup_id), poll_at=?
                      WHERE rollout=? AND target_id=?""", (status, backup, now + 5, args.rollout, target))
        if status == "completed":
            version = db.execute("SELECT version FROM fleet_rollouts WHERE id=?", (args.rollout,)).fetchone()[0]
            db.execute("UPDATE fleet_targets SET version=?, digest=?, checked_at=? WHERE id=?",
                       (version, candidate, now, target))
        event(db, args.rollout, target, attempt, status, now)
        print(target, status)
    db.execute("COMMIT")


def interrupt(db, args, offline):
    now = int(time.time())
    db.execute("BEGIN IMMEDIATE")
    row = db.execute("SELECT status,attempt FROM fleet_steps WHERE rollout=? AND target_id=?",
                     (args.rollout, args.target)).fetchone()
    if row is None or row[0] not in RUNNING:
        db.execute("ROLLBACK")
        sys.exit(f"fleet-agent: {args.target} has no running step in {args.rollout}")
    status, attempt = row
    if offline:
        # The stage the agent last saw confirmed is kept, so reconcile can send the step back to it.
        db.execute("""UPDATE fleet_steps SET status='inspection', retry_state=?, offline_since=?, reason=?
                      WHERE rollout=? AND target_id=?""", (status, now, args.reason, args.rollout, args.target))
        status = "inspection"
    else:
        db.execute("UPDATE fleet_steps SET status='rolling-back', reason=? WHERE rollout=? AND target_id=?",
                   (args.reason, args.rollout, args.target))
        status = "rolling-back"
    event(db, args.rollout, args.target, attempt, status, now, args.reason)
    db.execute("COMMIT")
    print(args.target, status)


def main():
    parser = argparse.ArgumentParser(description="Fleet rollout agent stand-in")
    parser.add_argument("db")
    verbs = parser.add_subparsers(dest="verb", required=True)
    add = verbs.add_parser("register")
    add.add_argument("target")
    add.add_argument("--platform", required=True, choices=["debian", "windows"])
    add.add_argument("--name")
    add.add_argument("--erp", default="xrm")
    add.add_argument("--version", default="1.3.0")
    add.add_argument("--digest", default="0" * 64)
    add.add_argument("--queued", type=int, default=0)
    add.add_argument("--backup-ready", type=int, choices=[0, 1], default=1)
    move = verbs.add_parser("advance")
    move.add_argument("rollout")
    move.add_argument("target", nargs="?")
    for verb, reason in (("fail", "kurulum başarısız"), ("offline", "hedef yanıt vermiyor")):
        stop = verbs.add_parser(verb)
        stop.add_argument("rollout")
        stop.add_argument("target")
        stop.add_argument("reason", nargs="?", default=reason)
    args = parser.parse_args()
    db = open_db(args.db)
    if args.verb == "register":
        register(db, args)
    elif args.verb == "advance":
        advance(db, args)
    else:
        interrupt(db, args, args.verb == "offline")


if __name__ == "__main__":
    main()
