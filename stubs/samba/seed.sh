#!/usr/bin/env bash
# Seed data of the Samba stand-in: users, managers (directly and through a group), nested groups, a
# disabled user, a contact, a computer, an OU that the settings can exclude, personal mail and
# phone attributes, and a WriteProperty-on-member rule for each group's manager (on Archive, a
# rule denying it).
set -euo pipefail
conf=$1; adminpass=$2
base="DC=example,DC=test"
st() { samba-tool "$@" -s "$conf" >/dev/null; }
pw='Passw0rd!2024'

st ou create "OU=Staff,$base"
st ou create "OU=Groups,$base"
st ou create "OU=Excluded,$base"

user() { # sam given surname department [ou]
    st user create "$1" "$pw" --given-name="$2" --surname="$3" --department="$4" \
        --mail-address="$1@example.test" --userou="${5:-OU=Staff}"
}
user mmanager Mary Manager Sales
user gmanager Greg Groupmanager Marketing
user auser Alice User Sales
user buser Bob User Marketing
user duser Dave Disabled Sales
user adgmadmin Adam Admin IT
user aadmin Ann Admin IT
user xuser Xavier Outside Finance OU=Excluded
user puser Paula Password Sales
st user disable duser
# Password changes can be repeated within a day and back to an earlier password.
samba-tool domain passwordsettings set --min-pwd-age=0 --history-length=0 -s "$conf" >/dev/null

for g in Sales Marketing "Marketing Managers" "ADGM Admins" "All Staff" Archive; do
    st group add "$g" --groupou=OU=Groups --description="$g group"
done
st group add "Sales Distribution" --groupou=OU=Groups --group-type=Distribution --description="Sales mailing list"
st group addmembers Sales auser,mmanager
st group addmembers Marketing buser
st group addmembers "Marketing Managers" gmanager
st group addmembers "ADGM Admins" aadmin
st group addmembers "Domain Admins" adgmadmin
st group addmembers "All Staff" "Sales,Marketing"

st contact create "Carl Contact" --given-name=Carl --surname=Contact --ou=OU=Staff --mail-address=carl@partner.example
st computer create WS01 --computerou=OU=Staff

ldapmodify -H ldaps://127.0.0.1 -x -D "Administrator@example.test" -w "$adminpass" >/dev/null <<LDIF
dn: CN=Sales,OU=Groups,$base
changetype: modify
replace: managedBy
managedBy: CN=Mary Manager,OU=Staff,$base
-
replace: mail
mail: sales@example.test

dn: CN=Marketing,OU=Groups,$base
changetype: modify
replace: managedBy
managedBy: CN=Marketing Managers,OU=Groups,$base

dn: CN=Sales Distribution,OU=Groups,$base
changetype: modify
replace: managedBy
managedBy: CN=Mary Manager,OU=Staff,$base

dn: CN=Archive,OU=Groups,$base
changetype: modify
replace: managedBy
managedBy: CN=Paula Password,OU=Staff,$base

dn: CN=Alice User,OU=Staff,$base
changetype: modify
replace: otherMailbox
otherMailbox: alice.personal@example.net
-
replace: mobile
mobile: +15550001111

dn: CN=Paula Password,OU=Staff,$base
changetype: modify
replace: otherMailbox
otherMailbox: paula.personal@example.net
LDIF

# Rights of the managers: a WriteProperty-on-member rule on Sales Distribution (the user) and on
# Marketing (the managing group); WriteProperty on all properties of Sales, Alice User and Bob User
# (mmanager), so that group and member fields can be edited; a rule denying puser, the manager of
# Archive, the write of its members.
member=bf9679c0-0de6-11d0-a285-00aa003049e2
objsid() { samba-tool "$1" show "$2" -s "$conf" --attributes=objectSid | sed -n 's/^objectSid: //p'; }
grant() { st dsacl set --objectdn="$1,$base" --sddl="$2"; }
mary=$(objsid user mmanager)
grant "CN=Sales Distribution,OU=Groups" "(OA;;WP;$member;;$mary)"
grant "CN=Marketing,OU=Groups" "(OA;;WP;$member;;$(objsid group "Marketing Managers"))"
grant "CN=Sales,OU=Groups" "(A;;WP;;;$mary)"
grant "CN=Alice User,OU=Staff" "(A;;WP;;;$mary)"
grant "CN=Bob User,OU=Staff" "(A;;WP;;;$mary)"
grant "CN=Archive,OU=Groups" "(OD;;WP;$member;;$(objsid user puser))"
