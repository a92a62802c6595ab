-- RENVENIX Monitor database schema (MariaDB/MySQL). Load: mysql dbname < mysql.sql
SET NAMES utf8mb4;
-- Times are Unix seconds. Flags are 0/1 integers.

CREATE TABLE settings (
  id INTEGER NOT NULL AUTO_INCREMENT PRIMARY KEY,
  name VARCHAR(64) NOT NULL DEFAULT '' UNIQUE,
  value TEXT NOT NULL DEFAULT ''
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE machines (
  id INTEGER NOT NULL AUTO_INCREMENT PRIMARY KEY,
  host TEXT NOT NULL DEFAULT '',
  apiuser TEXT NOT NULL DEFAULT '',
  apitoken TEXT NOT NULL DEFAULT '',
  apiport INTEGER NOT NULL DEFAULT 0,
  tcpport INTEGER NOT NULL DEFAULT 0,
  status TEXT NOT NULL DEFAULT '',
  logpath TEXT NOT NULL DEFAULT '',
  machineinfo TEXT NOT NULL DEFAULT '',
  timezone TEXT NOT NULL DEFAULT '',
  version TEXT NOT NULL DEFAULT '',
  unix INTEGER NOT NULL DEFAULT 0,
  steamuser TEXT NOT NULL DEFAULT '',
  steampassword TEXT NOT NULL DEFAULT ''
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE users (
  id INTEGER NOT NULL AUTO_INCREMENT PRIMARY KEY,
  name TEXT NOT NULL DEFAULT '',
  email TEXT NOT NULL DEFAULT '',
  enabled INTEGER NOT NULL DEFAULT 1,
  renewalmails INTEGER NOT NULL DEFAULT 1,
  steamuser TEXT NOT NULL DEFAULT '',
  steampassword TEXT NOT NULL DEFAULT ''
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE servers (
  id INTEGER NOT NULL AUTO_INCREMENT PRIMARY KEY,
  machineid INTEGER NOT NULL DEFAULT 0,
  userid INTEGER NOT NULL DEFAULT 0,
  name TEXT NOT NULL DEFAULT '',
  ip TEXT NOT NULL DEFAULT '',
  port VARCHAR(10) NOT NULL DEFAULT '',
  queryport VARCHAR(10) NOT NULL DEFAULT '',
  queryip TEXT NOT NULL DEFAULT '',
  querytype TEXT NOT NULL DEFAULT '',
  querymonitor INTEGER NOT NULL DEFAULT 0,
  querydelay INTEGER NOT NULL DEFAULT 0,
  queryparams TEXT NOT NULL DEFAULT '',
  querytimeout INTEGER NOT NULL DEFAULT 0,
  queryretries INTEGER NOT NULL DEFAULT 0,
  queryfailures INTEGER NOT NULL DEFAULT 0,
  maxslots INTEGER NOT NULL DEFAULT 0,
  monitored INTEGER NOT NULL DEFAULT 0,
  locked INTEGER NOT NULL DEFAULT 0,
  expired INTEGER NOT NULL DEFAULT 0,
  expires BIGINT NOT NULL DEFAULT 0,
  startedat BIGINT NOT NULL DEFAULT 0,
  pid INTEGER NOT NULL DEFAULT 0,
  executable TEXT NOT NULL DEFAULT '',
  arguments TEXT NOT NULL DEFAULT '',
  parameters TEXT NOT NULL DEFAULT '',
  limitstarts INTEGER NOT NULL DEFAULT 0,
  startcount INTEGER NOT NULL DEFAULT 0,
  updateonstart INTEGER NOT NULL DEFAULT 0,
  notifyonstart INTEGER NOT NULL DEFAULT 0,
  notifyonupdate INTEGER NOT NULL DEFAULT 0,
  startmessage TEXT NOT NULL DEFAULT '',
  stoplinked INTEGER NOT NULL DEFAULT 0,
  linkedto INTEGER NOT NULL DEFAULT 0,
  workshop INTEGER NOT NULL DEFAULT 0,
  workshopitems TEXT NOT NULL DEFAULT '',
  workshoppath TEXT NOT NULL DEFAULT '',
  workshopfolder TEXT NOT NULL DEFAULT '',
  steamappid INTEGER NOT NULL DEFAULT 0,
  steamuser TEXT NOT NULL DEFAULT '',
  steampassword TEXT NOT NULL DEFAULT '',
  installpath TEXT NOT NULL DEFAULT '',
  autoupdate INTEGER NOT NULL DEFAULT 0,
  steamupdate INTEGER NOT NULL DEFAULT 0,
  steamfolder TEXT NOT NULL DEFAULT '',
  updateinstances INTEGER NOT NULL DEFAULT 0,
  updateexecutable TEXT NOT NULL DEFAULT '',
  updatearguments TEXT NOT NULL DEFAULT '',
  updateforce INTEGER NOT NULL DEFAULT 0,
  updatemaxplayers INTEGER NOT NULL DEFAULT 0,
  updatepid INTEGER NOT NULL DEFAULT 0,
  updatelog LONGTEXT NOT NULL DEFAULT '',
  updateinstance TEXT NOT NULL DEFAULT '',
  postupdatecommand TEXT NOT NULL DEFAULT '',
  runpostactions INTEGER NOT NULL DEFAULT 0,
  postactions TEXT NOT NULL DEFAULT '',
  moveoutput INTEGER NOT NULL DEFAULT 0,
  movefiles TEXT NOT NULL DEFAULT '',
  movelogs TEXT NOT NULL DEFAULT '',
  movefilesto TEXT NOT NULL DEFAULT '',
  movelogsto TEXT NOT NULL DEFAULT '',
  output TEXT NOT NULL DEFAULT '',
  launcher TEXT NOT NULL DEFAULT '',
  cpuwatch INTEGER NOT NULL DEFAULT 0,
  cpulimit INTEGER NOT NULL DEFAULT 0,
  cpuduration INTEGER NOT NULL DEFAULT 0,
  cpuaction INTEGER NOT NULL DEFAULT 0,
  memwatch INTEGER NOT NULL DEFAULT 0,
  memlimit INTEGER NOT NULL DEFAULT 0,
  memduration INTEGER NOT NULL DEFAULT 0,
  memaction INTEGER NOT NULL DEFAULT 0,
  scheduled INTEGER NOT NULL DEFAULT 0,
  restartminute INTEGER NOT NULL DEFAULT 0,
  restarthour INTEGER NOT NULL DEFAULT 0,
  restartinterval INTEGER NOT NULL DEFAULT 0,
  restartday INTEGER NOT NULL DEFAULT -1,
  restartmaxplayers INTEGER NOT NULL DEFAULT 0,
  schedulestop INTEGER NOT NULL DEFAULT 0,
  lastscheduled BIGINT NOT NULL DEFAULT 0,
  waitempty INTEGER NOT NULL DEFAULT 0,
  timedrun INTEGER NOT NULL DEFAULT 0,
  timedminutes INTEGER NOT NULL DEFAULT 0,
  timedstop INTEGER NOT NULL DEFAULT 0,
  renewalday VARCHAR(10) NOT NULL DEFAULT '0',
  renewalinfo TEXT NOT NULL DEFAULT '',
  pendingaction INTEGER NOT NULL DEFAULT 0,
  pendingtime BIGINT NOT NULL DEFAULT 0,
  pendingwarn INTEGER NOT NULL DEFAULT 0,
  pendingwarnid INTEGER NOT NULL DEFAULT 0,
  pendingagent INTEGER NOT NULL DEFAULT 0,
  pendingmessage TEXT NOT NULL DEFAULT '',
  pendingwait INTEGER NOT NULL DEFAULT 0,
  rconuser TEXT NOT NULL DEFAULT '',
  rconpassword TEXT NOT NULL DEFAULT '',
  rconretries INTEGER NOT NULL DEFAULT 0,
  rconsection TEXT NOT NULL DEFAULT ''
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE configfiles (
  id INTEGER NOT NULL AUTO_INCREMENT PRIMARY KEY,
  path TEXT NOT NULL DEFAULT '',
  port TEXT NOT NULL DEFAULT '',
  queryport TEXT NOT NULL DEFAULT ''
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE transfers (
  id INTEGER NOT NULL AUTO_INCREMENT PRIMARY KEY,
  created BIGINT NOT NULL DEFAULT 0,
  sequence INTEGER NOT NULL DEFAULT 0,
  step INTEGER NOT NULL DEFAULT 0,
  priority INTEGER NOT NULL DEFAULT 0,
  kind INTEGER NOT NULL DEFAULT 0,
  machineid INTEGER NOT NULL DEFAULT 0,
  owner INTEGER NOT NULL DEFAULT 0,
  status INTEGER NOT NULL DEFAULT 0,
  message LONGTEXT NOT NULL DEFAULT '',
  data1 LONGBLOB NULL,
  data2 LONGBLOB NULL,
  data3 LONGBLOB NULL,
  data4 LONGBLOB NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE warnings (
  id INTEGER NOT NULL AUTO_INCREMENT PRIMARY KEY,
  warnid INTEGER NOT NULL DEFAULT 0,
  message TEXT NOT NULL DEFAULT ''
);

CREATE TABLE logs (
  id INTEGER NOT NULL AUTO_INCREMENT PRIMARY KEY,
  serverid VARCHAR(32) NOT NULL DEFAULT '',
  time BIGINT NOT NULL DEFAULT 0,
  message TEXT NOT NULL DEFAULT ''
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- settings the monitor reads
INSERT INTO settings (name, value) VALUES ('timeout', '112');
INSERT INTO settings (name, value) VALUES ('maxqueryfailures', '3');
INSERT INTO settings (name, value) VALUES ('resourceinterval', '15');
INSERT INTO settings (name, value) VALUES ('renewalsdisabled', '0');
INSERT INTO settings (name, value) VALUES ('renewalslastrun', '0');
INSERT INTO settings (name, value) VALUES ('retentiondays', '0');
INSERT INTO settings (name, value) VALUES ('steamcmdargs', '');
INSERT INTO settings (name, value) VALUES ('mailfrom', 'monitor@localhost');
INSERT INTO settings (name, value) VALUES ('updatestartedbody', 'The update of server {name} has started.');
INSERT INTO settings (name, value) VALUES ('updatereportbody', 'The update of server {name} has finished.<br>{report}');
INSERT INTO settings (name, value) VALUES ('smtphost', '');
INSERT INTO settings (name, value) VALUES ('smtpport', '25');
INSERT INTO settings (name, value) VALUES ('smtpuser', '');
INSERT INTO settings (name, value) VALUES ('smtppassword', '');
INSERT INTO settings (name, value) VALUES ('smtpssl', '0');
INSERT INTO settings (name, value) VALUES ('startmailbody', 'Hello {name},

your server was started at {date}.

{message}
');
INSERT INTO settings (name, value) VALUES ('renewalsubject', 'Renewal notice');
INSERT INTO settings (name, value) VALUES ('renewalbody', 'Server {server} (id {id}) is due for renewal on {date_md} ({date_dm}).

{message}
');

-- this machine (config sysid 1)
INSERT INTO machines (id) VALUES (1);
