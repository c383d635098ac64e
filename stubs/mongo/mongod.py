"""Stand-in for a MongoDB server, for the service's runs and tests. Debian's python3-mockupdb
speaks the wire protocol and python3-mongomock stores the documents in memory and runs the
commands; logins are checked with SCRAM-SHA-256 against the one user given here.
Usage: /usr/bin/python3 mongod.py PORT USER PASSWORD"""
import base64
import hashlib
import hmac
import os
import sys
import threading

import mongomock
from bson import Binary
from mockupdb import MockupDB

port, user, password = int(sys.argv[1]), sys.argv[2], sys.argv[3]
client = mongomock.MongoClient()
salt, iterations = os.urandom(16), 4096
salted_password = hashlib.pbkdf2_hmac('sha256', password.encode(), salt, iterations)


def digest(key, text):
    return hmac.new(key, text, hashlib.sha256).digest()


stored_key = hashlib.sha256(digest(salted_password, b'Client Key')).digest()
server_key = digest(salted_password, b'Server Key')
logged_in, conversations = set(), {}


def sasl_start(doc, connection):
    bare = bytes(doc['payload']).decode().split(',', 2)[2]
    name, client_nonce = (field[2:] for field in bare.split(',')[:2])
    server_first = 'r=%s%s,s=%s,i=%d' % (client_nonce, os.urandom(12).hex(), base64.b64encode(salt).decode(), iterations)
    conversations[connection] = (name, bare, server_first)
    return {'conversationId': 1, 'done': False, 'payload': Binary(server_first.encode())}


def sasl_continue(doc, connection):
    if connection in logged_in:
        return {'conversationId': 1, 'done': True, 'payload': Binary(b'')}
    name, bare, server_first = conversations.pop(connection)
    final, proof = bytes(doc['payload']).decode().rsplit(',p=', 1)
    auth_message = ','.join((bare, server_first, final)).encode()
    client_key = bytes(a ^ b for a, b in zip(base64.b64decode(proof), digest(stored_key, auth_message)))
    if name != user or final.split(',')[1] != server_first.split(',')[0] or hashlib.sha256(client_key).digest() != stored_key:
        raise mongomock.OperationFailure('Authentication failed.', 18)
    logged_in.add(connection)
    signature = base64.b64encode(digest(server_key, auth_message)).decode()
    return {'conversationId': 1, 'done': True, 'payload': Binary(('v=' + signature).encode())}


def cursor(doc, documents):
    return {'cursor': {'id': 0, 'ns': '%s.%s' % (doc['$db'], doc[next(iter(doc))]), 'firstBatch': documents}}


def delete(collection, doc):
    return {'n': sum((collection.delete_one if d['limit'] else collection.delete_many)(d['q']).deleted_count for d in doc['deletes'])}


def update(collection, doc):
    results = [collection.replace_one(u['q'], u['u'], upsert=u.get('upsert', False)) for u in doc['updates']]
    return {'n': sum(r.matched_count for r in results), 'nModified': sum(r.modified_count for r in results)}


def create_indexes(collection, doc):
    for index in doc['indexes']:
        collection.create_index(list(index['key'].items()), name=index['name'])
    return {}


def hello(doc, connection):
    return {'ismaster': True, 'isWritablePrimary': True, 'helloOk': True, 'minWireVersion': 0, 'maxWireVersion': 17,
            'maxBsonObjectSize': 16 * 1024 * 1024, 'maxMessageSizeBytes': 48000000, 'maxWriteBatchSize': 100000,
            'connectionId': connection, 'saslSupportedMechs': ['SCRAM-SHA-256']}


OPEN = {'ismaster': hello, 'hello': hello, 'saslstart': sasl_start, 'saslcontinue': sasl_continue,
        'ping': lambda doc, connection: {}, 'endsessions': lambda doc, connection: {}, 'buildinfo': lambda doc, connection: {'version': '6.0.0', 'versionArray': [6, 0, 0, 0]}}
ON_COLLECTION = {
    'insert': lambda collection, doc: {'n': len(collection.insert_many(doc['documents']).inserted_ids)},
    'find': lambda collection, doc: cursor(doc, list(collection.find(doc.get('filter', {}), sort=list(doc.get('sort', {}).items()) or None,
                                                                     skip=doc.get('skip', 0), limit=doc.get('limit', 0)))),
    'aggregate': lambda collection, doc: cursor(doc, list(collection.aggregate(doc['pipeline']))),
    'delete': delete, 'update': update, 'createindexes': create_indexes}


def handle(request):
    doc, name = request.doc, request.command_name.lower()
    try:
        if name in OPEN:
            request.replies(OPEN[name](doc, request.client_port))
        elif request.client_port not in logged_in:
            request.command_err(13, 'command %s requires authentication' % request.command_name)
        elif name in ON_COLLECTION:
            request.replies(ON_COLLECTION[name](client[doc['$db']][doc[request.command_name]], doc))
        else:
            request.command_err(59, 'no such command: %s' % request.command_name)
    except Exception as error:
        request.command_err(getattr(error, 'code', None) or 8, str(error))
    return True


server = MockupDB(port=port)
server.autoresponds(handle)
server.run()
threading.Event().wait()
