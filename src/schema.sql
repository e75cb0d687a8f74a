create table jobs (id integer primary key, state integer, URL text, projectID integer, infosourceid integer, round integer, page integer, indonpage integer, forentityid integer, price text, listingstatus text);
create table entities (id integer primary key, url text, bestURLID integer, state integer);
create table JobsAttributesValues (id integer primary key, attributetypeid integer, jobid integer, value text, datecreated text);
create table eventlog (id integer primary key, [event] text);
